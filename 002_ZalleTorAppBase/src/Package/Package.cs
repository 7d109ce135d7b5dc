using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using ZalleTor.App.Base.Package.Timing;

namespace ZalleTor.App.Base.Package
{
    /// <summary>
    /// Balíček. Informace o instalovaném balíčku.
    /// </summary>
    [XmlRoot("package")]
    [Serializable]
    public class Package : IEquatable<Package>
    {
        private Guid id;
        private string name;
        private string evidenceName;
        private PackageStateEnum state;
        /// <summary>
        /// These lists are created at construction and have getters only, so callers fill them in
        /// place rather than replacing them.
        /// </summary>
        private List<Guid> licenceGroupIds = new List<Guid>();
        private PackageVersion actualVersion;
        private List<Dependency> packageDependencies = new List<Dependency>();
        private List<ScheduleDefinition> scheduleDefinition = new List<ScheduleDefinition>();
        private InstallModeSystemEnum modeSystem;
        private InstallModeUserEnum modeUser;
        private AccountTypeEnum accountType;
        private ReinstallModeEnum reinstallMode;
        private bool isHidden;
        private bool uninstallDisabled;
        private string category;
        private string iconMd5;
        private string iconFileName;
        private string checkScriptMd5;
        private string checkScriptFileName;
        private string source;
        private PackageQuestionModeEnum questionMode;
        private string questionText;
        private DateTime? lastChange;
        private DateTime? processed;
          
        /// <summary>
        /// Identifikační číslo balíčku.
        /// </summary>
        [XmlAttribute("id")]
        public Guid Id { get => id; set => id = value; }

        /// <summary>
        /// Název balíčku.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// Název balíčku v evidenci v repozitáři.
        /// </summary>
        [XmlIgnore]
        public string EvidenceName { get => evidenceName; set => evidenceName = value; }

        /// <summary>
        /// Stav balíčku.
        /// </summary>
        [XmlIgnore]
        public PackageStateEnum State { get => state; set => state = value; }

        /// <summary>
        /// Seznam Id skupin licencí, který je potřeba získat pro korerktní fungování aplikace.
        /// </summary>
        [XmlIgnore]
        public List<Guid> LicenceGroupIds { get => licenceGroupIds; }

        /// <summary>
        /// Aktušální verze balíčku.
        /// </summary>
        [XmlElement("version")]
        public PackageVersion ActualVersion { get => actualVersion; set => actualVersion = value; }

        /// <summary>
        /// Systémový režim nasazení.
        /// Hodnoty:
        /// 0 - &lt;k dispozici k dispozici&gt;,
        /// 1 - po prihlaseni ze serveru,
        /// 2 - při startu ze serveru,
        /// 3 - ihned ze serveru.
        /// </summary>
        [XmlAttribute("system_install_type")]
        public InstallModeSystemEnum ModeSystem { get => modeSystem; set => modeSystem = value; }

        /// <summary>
        /// Uživatelský režim nasazení.
        /// Hodnoty:
        /// 0 - nikdy,
        /// 1 - spustit jednou za xx hodin,
        /// 2 - ihned ze serveru.
        /// </summary>
        [XmlAttribute("user_install_type")]
        public InstallModeUserEnum ModeUser { get => modeUser; set => modeUser = value; }

        /// <summary>
        /// Režim typu účtu pro spouštění.
        /// Hodnoty:
        /// 0 - &lt;k dispozici k dispozici&gt;,
        /// 1 - inicializačním uživatelem,
        /// 2 - uživatelem z aktivní konzole,
        /// 3 - zadefinovaným uživatelem.
        /// </summary>
        [XmlAttribute("install_type")]
        public AccountTypeEnum AccountType { get => accountType; set => accountType = value; }

        /// <summary>
        /// Režim znovunainstalování.
        /// Hodnoty:
        /// 0 - po každé změně verze,
        /// 1 - nikdy,
        /// 2 - po změně souboru.
        /// </summary>
        [XmlAttribute("reinstall_mode")]
        public ReinstallModeEnum ReinstallMode { get => reinstallMode; set => reinstallMode = value; }

        /// <summary>
        /// Aplikace nebude viditelná v seznamu aplikací.
        /// </summary>
        [XmlAttribute("hidden")]
        public bool IsHidden { get => isHidden; set => isHidden = value; }

        /// <summary>
        /// Zobrazuj aplikaci v nabídce - skrýt tlačítko Odinstalovat.
        /// </summary>
        [XmlAttribute("uninstall_disabled")]
        public bool UninstallDisabled { get => uninstallDisabled; set => uninstallDisabled = value; }

        /// <summary>
        /// Kategorie balíku aplikacce.
        /// </summary>
        [XmlAttribute("category")]
        public string Category { get => category; set => category = value; }

        /// <summary>
        /// Hash vygenerovaný z ikony.
        /// </summary>
        [XmlAttribute("iconMd5")]
        public string IconMd5 { get => iconMd5; set => iconMd5 = value; }

        /// <summary>
        /// Název souboru v repozitáři s ikonou.
        /// </summary>
        [XmlAttribute("iconFileName")]
        public string IconFileName { get => iconFileName; set => iconFileName = value; }

        /// <summary>
        /// Hash script pro ověřování existence klientských programů.
        /// </summary>
        [XmlAttribute("checkScriptMd5")]
        public string CheckScriptMd5 { get => checkScriptMd5; set => checkScriptMd5 = value; }

        /// <summary>
        /// Název souboru v repozitáři s scripem pro ověřování existence klientských programů.
        /// </summary>
        [XmlAttribute("checkScriptFileName")]
        public string CheckScriptFileName { get => checkScriptFileName; set => checkScriptFileName = value; }

        /// <summary>
        /// Seznam závislostí balíčku.
        /// </summary>
        [XmlIgnore]
        public List<Dependency> PackageDependencies { get => packageDependencies; }

        /// <summary>
        /// Seznam definic plánů.
        /// </summary>
        [XmlIgnore]
        public List<ScheduleDefinition> ScheduleDefinition { get => scheduleDefinition; }

        /// <summary>
        /// Název balíčku v repozitáři.
        /// </summary>
        [XmlIgnore]
        public string Source { get => source; set => source = value; }

        /// <summary>
        /// Typ otázky pro spuštění aplikace.
        /// </summary>
        [XmlAttribute("question_mode")]
        public PackageQuestionModeEnum QuestionMode { get => questionMode; set => questionMode = value; }

        /// <summary>
        /// Text otázky pro spuštění aplikace.
        /// </summary>
        [XmlAttribute("question_text")]
        public string QuestionText { get => questionText; set => questionText = value; }

        /// <summary>
        /// Třída balíčku.
        /// </summary>
        public Package()
        {
        }

        /// <summary>
        /// Datum poslední aktualizace.
        /// </summary>
        [XmlIgnore]
        public DateTime? LastChangeDate { get => lastChange; set => lastChange = value; }

        /// <summary>
        /// Datum načtení.
        /// </summary>
        [XmlIgnore]
        public DateTime? ProcessedDate { get => processed; set => processed = value; }

        /// <summary>
        /// Vrací true, pokud verze a způsob instalace mají šanci být aplikovány.
        /// </summary>
        [XmlIgnore]
        public bool IsInstallable
        {
            get
            {
                bool retVal = false;

                // A package is installable only when its version is, and at least one of the
                // system or user modes does something.
                if (actualVersion != null && actualVersion.IsInstallable)
                    retVal = (modeSystem != InstallModeSystemEnum.Never || modeUser != InstallModeUserEnum.Never);

                return retVal;
            }
        }

        /// <summary>
        /// Lze spustit program?
        /// </summary>
        [XmlIgnore]
        public bool IsLaunchable
        {
            get
            {
                return actualVersion != null && actualVersion.IsLaunchable;
            }
        }

        /// <summary>
        /// Lze odinstalovat?
        /// </summary>
        [XmlIgnore]
        public bool IsUninstallable
        {
            get
            {
                return actualVersion != null && actualVersion.IsUninstallable;
            }
        }

        /// <summary>
        /// Obsahuje aplikace ikonu? Činí se test na jméno ikonového souboru a na obsah jeho MD5 hashe.
        /// </summary>
        [XmlIgnore]
        public bool HasIcon
        {
            get
            {
                return !String.IsNullOrEmpty(iconFileName) && !String.IsNullOrEmpty(iconMd5);
            }
        }

        /// <summary>
        ///  obsahuje scriptu pro ověřování existence klientských programů?.
        ///  Činí se test na jméno souboru a na obsah scriptu MD5 hashe.
        /// </summary>
        [XmlIgnore]
        public bool HasCheckScript
        {
            get
            {
                return !String.IsNullOrEmpty(checkScriptFileName) && !String.IsNullOrEmpty(checkScriptMd5);
            }
        }

        /// <summary>
        /// Metoda která ukáže zd je třeba aplikaci znovu nainstaloval.
        /// </summary>
        /// <param name="other">Porovnávací aplikace.</param>
        /// <param name="reinstallMode">Režim reinstalace.</param>
        public bool IsReinstallNeeded(Package other, ReinstallModeEnum reinstallMode)
        {
            // A missing package or a different Id always requires reinstall.
            if (other == null || other.id != Id)
                return true;

            switch (reinstallMode)
            {
                // IgnoreFileChange is handled the same as AllwaysReinstall: the account type or a
                // version change decides; a package without a version is reinstalled.
                case ReinstallModeEnum.AllwaysReinstall:
                case ReinstallModeEnum.IgnoreFileChange:
                    return (accountType != other.accountType || actualVersion == null || actualVersion.IsReinstallNeeded(other.actualVersion));
                case ReinstallModeEnum.IgnoreVersionChange:
                    return accountType != other.accountType;
                case ReinstallModeEnum.IgnoreAllChanges:
                    return false;

                default:
                    // Unknown modes throw rather than guess.
                    throw new NotImplementedException("Neznámý typ reinstalace: " + reinstallMode);
            }
        }
        /// <summary>
        /// Jméno balíčku a jeho Id.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "\"{0}\" - ID: \"{1}\"", Name, Id);
        }

        /// <summary>
        /// Porovná balíček s jiným balíčkem.
        /// </summary>
        /// <param name="other">Porovnávaný balíček.</param>
        /// <param name="ignoreVersion">Příznak pro ignorování verze.</param>
        public bool Equals(Package other, bool ignoreVersion)
        {
            // Package Ids must match before any field is compared.
            if (other == null || Id != other.Id)
                return false;

            //Porovnává veškeré atributy balíčku s atributy porovnávacího balíčku
            if (name != other.Name ||
                modeSystem != other.modeSystem ||
                modeUser != other.modeUser ||
                accountType != other.accountType ||
                reinstallMode != other.reinstallMode ||
                isHidden != other.IsHidden ||
                uninstallDisabled != other.UninstallDisabled ||
                category != other.Category ||
                iconMd5 != other.IconMd5 ||
                iconFileName != other.IconFileName ||
                checkScriptMd5 != other.CheckScriptMd5 ||
                checkScriptFileName != other.checkScriptFileName ||
                questionMode != other.QuestionMode ||
                questionText != other.QuestionText)
                return false;

            // When versions are compared, both null counts as equal; a non-null version delegates
            // to PackageVersion.Equals, which receives a possibly null other.
            if (!ignoreVersion)
            {
                if ((actualVersion == null && other.actualVersion != null) ||
                    (actualVersion != null && !actualVersion.Equals(other.actualVersion)))
                    return false;
            }

            //Porovnání závislostí
            if (!equalsDependencies(other.packageDependencies))
                return false;

            //porovnáni plánů
            if (!equalsScheduleDefinition(other.scheduleDefinition))
                return false;

            return true;
        }

        /// <summary>
        ///  Porovná správnost balíčku s jiným balíčkem.
        /// </summary>
        /// <param name="other">Balíček pro porovnání.</param>
        public bool Equals(Package other)
        {
            return Equals(other, false);
        }

        private bool equalsDependencies(List<Dependency> otherPackageDependecies)
        {
            // Comparison is by count plus Contains, so duplicates are not counted per item; for
            // example [A,A] equals [A,B] if B is absent from neither check path... only items of
            // this list are looked up in the other.
            if (packageDependencies == null || otherPackageDependecies == null)
                return (packageDependencies != otherPackageDependecies);

            if (packageDependencies.Count != otherPackageDependecies.Count)
                return false;

            foreach (Dependency dependency in packageDependencies)
            {
                if (!otherPackageDependecies.Contains(dependency))
                    return false;
            }

            return true;
        }

        private bool equalsScheduleDefinition(List<ScheduleDefinition> otherScheduleDefinition)
        {
            if (scheduleDefinition == null || otherScheduleDefinition == null)
                return (scheduleDefinition != otherScheduleDefinition);

            if (scheduleDefinition.Count != otherScheduleDefinition.Count)
                return false;

            foreach (ScheduleDefinition schedule in scheduleDefinition)
            {
                if (!otherScheduleDefinition.Contains(schedule))
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Rozšířená informace o balíčku.
    /// </summary>
    [Serializable]
    public class PackageExt : Package
    {
        private byte[] iconData;
        private byte[] checkScriptData;

        /// <summary>
        /// Vytvoří novou instanci.
        /// </summary>
        public PackageExt()
            : base()
        { }

        /// <summary>
        /// Vytvoří novou instanci třídy.
        /// </summary>
        /// <param name="p">Balíčky.</param>
        public PackageExt(Package p)
        {
            // Copies the Package fields one by one.
            this.AccountType = p.AccountType;
            // The version object and the list items are shared with the source, not copied.
            this.ActualVersion = p.ActualVersion;
            this.Category = p.Category;
            this.CheckScriptFileName = p.CheckScriptFileName;
            this.CheckScriptMd5 = p.CheckScriptMd5;
            this.IconFileName = p.IconFileName;
            this.IconMd5 = p.IconMd5;
            this.Id = p.Id;
            this.IsHidden = p.IsHidden;
            this.LastChangeDate = p.LastChangeDate;
            this.ModeSystem = p.ModeSystem;
            this.ModeUser = p.ModeUser;
            this.Name = p.Name;
            this.ProcessedDate = p.ProcessedDate;
            this.UninstallDisabled = p.UninstallDisabled;
            this.ReinstallMode = p.ReinstallMode;
            this.Source = p.Source;
            this.EvidenceName = p.EvidenceName;
            this.State = p.State;
            this.QuestionMode = p.QuestionMode;
            this.QuestionText = p.QuestionText;

            if (p.PackageDependencies != null && p.PackageDependencies.Count > 0)
                this.PackageDependencies.AddRange(p.PackageDependencies);

            if (p.ScheduleDefinition != null && p.ScheduleDefinition.Count > 0)
                this.ScheduleDefinition.AddRange(p.ScheduleDefinition);

            if (p.LicenceGroupIds != null && p.LicenceGroupIds.Count > 0)
                this.LicenceGroupIds.AddRange(p.LicenceGroupIds);
        }

        /// <summary>
        /// Binární data Ikona aplikace.
        /// </summary>
        [XmlIgnore]
        public byte[] IconData { get => iconData; set => iconData = value; }

        /// <summary>
        /// Binární data souboru s CheckScriptem.
        /// </summary>
        [XmlIgnore]
        public byte[] CheckScriptData { get => checkScriptData; set => checkScriptData = value; }
    }
}
