using System;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.CoreAPI.Packages
{
    /// <summary>
    /// The state of one package as a given user sees it. It is built from ActualPackageState and
    /// then completed by the setters with state, date, icon and question text.
    /// </summary>
    [Serializable]
    public class UserPackage : IEquatable<UserPackage>
    {
        private Guid packageId;
        private UserPackageStateEnum state;
        private DateTime? installationDate;
        private string name;
        private string category;
        private string iconPath;
        private bool isLaunchable;
        private bool isInstallable;
        private bool isUninstallable;
        private string questionText;
        private PackageQuestionModeEnum questionMode;

        /// <summary>
        /// Throws if the state or its package is missing, because name, category and question
        /// settings are read from the package.
        /// </summary>
        public UserPackage(ActualPackageState packageState)
        {
            if (packageState == null) {
                throw new ArgumentNullException("packageState");
            }
            if (packageState.Package == null) {
                throw new ArgumentException("Není definován balíček.", "packageState");
            }
            this.packageId = packageState.PackageId;
            this.name = packageState.Package.Name;
            this.category = packageState.Package.Category;
            this.isInstallable = packageState.IsInstallable;
            this.isLaunchable = packageState.IsLaunchable;
            // A package counts as uninstallable only if the state allows it and the package does
            // not disable uninstall.
            this.isUninstallable = packageState.IsUninstallable && !packageState.Package.UninstallDisabled;
            this.questionMode = packageState.Package.QuestionMode;
            this.questionText = packageState.Package.QuestionText;
        }

        #region Properties
        /// <summary>
        /// Identifikátor balíčku.
        /// </summary>
        public Guid PackageId {
            get { return packageId; }
        }
        /// <summary>
        /// Aktuální stav balíčku pro daného uživatele.
        /// </summary>
        public UserPackageStateEnum State {
            get { return state; }
            set { state = value; }
        }
        /// <summary>
        /// Čas instalace balíčku.
        /// </summary>
        public DateTime? InstallationDate {
            get { return installationDate; }
            set { installationDate = value; }
        }
        /// <summary>
        /// Název balíčku.
        /// </summary>
        public string Name {
            get { return name; }
        }
        /// <summary>
        /// Label zařazující balíček do kategorie.
        /// </summary>
        public string Category {
            // A single trailing backslash is removed, so "Office\" becomes "Office". Null or empty
            // values are returned as they are.
            get {
                if (!string.IsNullOrEmpty(category) && category.EndsWith("\\")) {
                    return category.Substring(0, category.Length - 1);
                }
                return category;
            }
        }
        /// <summary>
        /// Cesta k ikoně pro balíček.
        /// </summary>
        public string IconPath {
            get { return iconPath; }
            set { iconPath = value; }
        }
        /// <summary>
        /// Je balíček spustitelný?
        /// </summary>
        public bool IsLaunchable {
            get { return isLaunchable; }
        }
        /// <summary>
        /// Je balíček instalovatelný?
        /// </summary>
        public bool IsInstallable {
            get { return isInstallable; }
        }
        /// <summary>
        /// Je balíček odinstalovatelný?
        /// </summary>
        public bool IsUninstallable {
            get { return isUninstallable; }
        }
        /// <summary>
        /// Text, který bude zobrázen v okně zahájení operace.
        /// </summary>
        public string QuestionText {
            get { return questionText; }
            set { questionText = value; }
        }
        /// <summary>
        /// Režim (typ) okna s informativním textem, který bude využit pro balíček.
        /// </summary>
        public PackageQuestionModeEnum QuestionMode {
            get { return questionMode; }
        }

        #endregion

        #region IEquatable<UserPackage> members

        /// <summary>
        /// Compares every displayed field, including the setter-filled state, date and icon. A
        /// client can use it to tell whether a refreshed package differs from the one it already
        /// shows. The other object must not be null.
        /// </summary>
        public bool Equals(UserPackage other)
        {
            return
                string.Equals(category, other.category) &&
                string.Equals(iconPath, other.iconPath) &&
                CompareUtility.EqualsDateTimes(installationDate, other.installationDate) && 
                string.Equals(name, other.name) &&
                packageId == other.packageId &&
                state == other.state &&
                isInstallable == other.isInstallable &&
                isUninstallable == other.isUninstallable &&
                isLaunchable == other.isLaunchable &&
                string.Equals(iconPath, other.iconPath) &&
                questionMode == other.questionMode && 
                string.Equals(questionText, other.questionText);
        }
        #endregion
    }

    /// <summary>
    /// Stav balíčku pro daného uživatele.
    /// </summary>
    public enum UserPackageStateEnum
    {
        /// <summary>
        /// Balíček je připraven.
        /// </summary>
        Ready = 0,
        /// <summary>
        /// Balíček je dostupný k instalaci.
        /// </summary>
        Available = 1,
        /// <summary>
        /// Balíček je nainstalovaný.
        /// </summary>
        IsInstalled = 2,
        /// <summary>
        /// Balíček je v instalační frontě.
        /// </summary>
        IsInInstallQueue = 3,
        /// <summary>
        /// Balíček se nepodařilo instalovat.
        /// </summary>
        InstallationFailed = 4,
        /// <summary>
        /// Balíček se nepodařilo odinstalovat.
        /// </summary>
        UninstallationFailed = 5,
        /// <summary>
        /// Chyba kontroly závislostí.
        /// </summary>
        DependencyFailed = 6,
        /// <summary>
        /// Chyba struktury balíčku.
        /// </summary>
        ErrorStructure = 7
    }

}
