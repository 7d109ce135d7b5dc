/*
 * Describes one version of a package. It holds where the files come from and go to, the install,
 * uninstall and run commands, the timeout, silent and restart flags, and the accepted exit codes,
 * all serialized as XML attributes of package_version. The path setters normalize their input
 * through PathUtility and the command setters trim it. Each of these setters stores null for null,
 * empty or whitespace-only input, so the Is* properties are in practice null checks.
 * ExitCodesInstallInt and ExitCodesUninstallInt parse the semicolon-separated lists, while
 * IsReinstallNeeded and Equals compare two versions on different subsets of fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Package
{
    [Serializable]
    [XmlRoot("package_version")]
    public class PackageVersion : IEquatable<PackageVersion>
    {
        #region A. Variables

        /// <summary>
        /// Id and Name are marked XmlIgnore, so XML deserialization does not restore them, and
        /// neither takes part in Equals or IsReinstallNeeded.
        /// </summary>
        private Guid id;
        private int version;
        private string name;
        private Guid packageId;
        private string sourcePath;

        private string runCommand;
        private string destinationPath;
        private string destinationPathServer;
        private bool clearAfterInstall;
        private string installCommand;
        /// <summary>
        /// These defaults (a 180-second timeout, silent install, restart required) stay in effect
        /// when the XML omits the matching attributes, because XmlSerializer calls setters only for
        /// the attributes that are present.
        /// </summary>
        private int installTimeout = 180; // in seconds
        private bool silentInstall = true;
        private string uninstallCommand;
        private bool restartRequired = true;
        /// <summary>
        /// Raw semicolon-separated lists, stored exactly as given; analyzeExitCodeString turns them
        /// into sets.
        /// </summary>
        private string exitCodesInstall;
        private string exitCodesUninstall;

        // Informace určené pouze pro agenta
        private bool accepted;

        #endregion

        #region B. Properties

        [XmlIgnore]
        public System.Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Číslo verze.
        /// </summary>
        [XmlAttribute("version")]
        public int Version 
        {
            get { return this.version; }
            set { this.version = value; }
        }

        /// <summary>
        /// Název verze (nadbytečný attribt)
        /// </summary>
        [XmlIgnore]
        public string Name        
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Id balíčku, ke kterému patří
        /// </summary>
        [XmlAttribute("package_id")]
        public System.Guid PackageId
        {
            get { return this.packageId; }
            set { this.packageId = value; }
        }

        /// <summary>
        /// Adresář na serveru v Packages ze kterého se budou kopírovat podklady pro instalaci.
        /// Pokud je null, potom se instaluje pouze ze sítě.
        /// </summary>
        [XmlAttribute("source_path")]
        public string SourcePath
        {
            get { return this.sourcePath; }
            set
            {
                // Null, empty and whitespace-only input all become null, so readers need only a
                // null test. Any other value goes through FixRawPath, and that result is passed to
                // RemoveQuotes.
                if ((string.IsNullOrEmpty(value) == false) && (value.Trim() != string.Empty))
                {
                    this.sourcePath = PathUtility.FixRawPath(value);
                    this.sourcePath = PathUtility.RemoveQuotes(sourcePath);
                }
                else
                {
                    this.sourcePath = null;
                }
            }
        }

        /// <summary>
        /// Spouštěcí příkaz balíčku.
        /// </summary>
        [XmlAttribute("run_command")]
        public string RunCommand
        {
            get { return this.runCommand; }
            set
            {
                if (string.IsNullOrEmpty(value) == false && value.Trim() != string.Empty)
                {
                    // Stored trimmed, so "  setup.exe /q " becomes "setup.exe /q". Unlike the path
                    // setters, this setter removes no quotes, so a quoted executable path keeps
                    // its quotes.
                    this.runCommand = value.Trim();
                }
                else
                {
                    this.runCommand = null;
                }
            }
        }

        /// <summary>
        /// Destinace, kam se balíček rozbalí pro instalaci.
        /// Pokud je prázdná, balíček se instaluje ze sítě.
        /// </summary>
        [XmlAttribute("destination_path")]
        public string DestinationPath
        {
            get { return this.destinationPath; }
            set 
            {
                // Same normalization as SourcePath. A null result here is what makes
                // IsNetworkInstallation true.
                if ((string.IsNullOrEmpty(value) == false) && (value.Trim() != string.Empty))
                {
                    this.destinationPath = PathUtility.FixRawPath(value);
                    this.destinationPath = PathUtility.RemoveQuotes(destinationPath);
                }
                else
                {
                    this.destinationPath = null;
                }
            }
        }

        /// <summary>
        /// Místo do kterého se instalátor bude ukládat a balíček instalovat.
        /// </summary>
        [XmlAttribute("destination_path_server")]
        public string DestinationPathServer
        {
            get { return this.destinationPathServer; }
            set 
            {
                // Same normalization as SourcePath and DestinationPath.
                if ((string.IsNullOrEmpty(value) == false) && (value.Trim() != string.Empty))
                {
                    this.destinationPathServer = PathUtility.FixRawPath(value);
                    this.destinationPathServer = PathUtility.RemoveQuotes(destinationPathServer);
                }
                else
                {
                    this.destinationPathServer = null;
                }
            }
        }

        /// <summary>
        /// Smazat instalační soubory po instalaci?
        /// </summary>
        [XmlAttribute("clear_after_install")]
        public bool ClearAfterInstall
        {
            get { return this.clearAfterInstall; }
            set { this.clearAfterInstall = value; }
        }

        /// <summary>
        /// Příkaz pro instalaci.
        /// </summary>
        [XmlAttribute("install_command")]
        public string InstallCommand
        {
            get { return this.installCommand; }
            set 
            {
                if (string.IsNullOrEmpty(value) == false && value.Trim() != string.Empty)
                {
                    // Trimmed like RunCommand. A null value here makes IsInstallable false.
                    this.installCommand = value.Trim();
                }
                else
                {
                    this.installCommand = null;
                }
            }
        }

        /// <summary>
        /// Timeout pro instalační proces.
        /// Aby proces nezustal viset při neočekávané situaci v instalaci.
        /// </summary>
        [XmlAttribute("timeout")]
        public int InstallTimeout
        {
            // Measured in seconds. The setter accepts any int, including zero or a negative value.
            get { return this.installTimeout; }
            set { this.installTimeout = value; }
        }

        /// <summary>
        /// Tichá instalace.
        /// </summary>
        [XmlAttribute("silent")]
        public bool SilentInstall
        {
            get { return this.silentInstall; }
            set { this.silentInstall = value; }
        }

        /// <summary>
        /// Příkaz pro deinstalaci.
        /// </summary>
        [XmlAttribute("uninstal_command")]
        public string UninstallCommand
        {
            // The XML attribute is spelled uninstal_command, and existing documents must use
            // exactly that name for this value to load.
            get { return this.uninstallCommand; }
            set 
            {
                if (string.IsNullOrEmpty(value) == false && value.Trim() != string.Empty)
                {
                    // Trimmed like InstallCommand. A null value here makes IsUninstallable false.
                    this.uninstallCommand = value.Trim();
                }
                else
                {
                    this.uninstallCommand = null;
                }
            }
        }

        /// <summary>
        /// Restartovat po instalaci?
        /// </summary>
        [XmlAttribute("restartRequired")]
        public bool RestartRequired
        {
            get { return this.restartRequired; }
            set { this.restartRequired = value; }
        }

        /// <summary>
        /// Exit code hodnota z ExitCodesInstall vrací všechny hodnoty
        /// </summary>
        [XmlAttribute("exitCodesInstall")]
        public string ExitCodesInstall
        {
            // Not normalized. ExitCodesInstallInt parses this string again on every read.
            get { return exitCodesInstall; }
            set { exitCodesInstall = value; }
        }

        /// <summary>
        /// Exit code hodnota z ExitCodesUnstall vrací všechny hodnoty
        /// </summary>
        [XmlAttribute("exitCodesUninstall")]
        public string ExitCodesUninstall
        {
            get { return exitCodesUninstall; }
            set { exitCodesUninstall = value; }
        }

        /// <summary>
        /// Potvrzení agenta, že má balíček k dispozici.
        /// </summary>
        [XmlIgnore]
        public bool Accepted
        {
            get { return this.accepted; }
            set { this.accepted = value; }
        }

        /// <summary>
        /// Jde o instalaci po síti?
        /// </summary>
        [XmlIgnore]
        public bool IsNetworkInstallation
        {
            get 
            { 
                // Looks only at DestinationPath; SourcePath plays no part in this result.
                return (this.destinationPath == null) || (this.destinationPath.Trim() == string.Empty); 
            }
        }

        [XmlIgnore]
        public bool IsInstallable
        {
            get
            {
                // The setter keeps InstallCommand either null or trimmed and non-empty, so the
                // Trim test only matters if the field were set some other way.
                return this.InstallCommand != null &&
                       this.InstallCommand.Trim() != string.Empty;
            }
        }

        [XmlIgnore]
        public bool IsUninstallable
        {
            get
            {
                return this.UninstallCommand != null &&
                       this.UninstallCommand.Trim() != string.Empty;
            }
        }

        [XmlIgnore]
        public bool IsLaunchable
        {
            get
            {
                return this.RunCommand != null &&
                       this.RunCommand.Trim() != string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Returns true for a null argument, for a different package, or for a different version
        /// number. For the same package and version, only the destination path, install command,
        /// source path and silent flag are compared. For example, a change to the timeout, run
        /// command, uninstall command or restart flag alone returns false.
        /// </summary>
        public bool IsReinstallNeeded(PackageVersion other)
        {
            if (other == null || 
                other.packageId != this.packageId || 
                other.version != this.version)
            {
                return true;
            }

            return !(this.destinationPath == other.destinationPath &&
                     this.installCommand == other.installCommand &&
                     this.sourcePath == other.sourcePath &&
                     this.silentInstall == other.silentInstall);
        }

        [XmlIgnore]
        public HashSet<int> ExitCodesInstallInt
        {
            // A new set is built on every read, so changes made to the returned set are not kept.
            get { return analyzeExitCodeString(ExitCodesInstall); }
        }

        [XmlIgnore]
        public HashSet<int> ExitCodesUninstallInt
        {
            get { return analyzeExitCodeString(ExitCodesUninstall); }
        }

        /// <summary>
        /// Splits on ';' and keeps every entry that int.TryParse accepts, skipping the rest;
        /// surrounding spaces are allowed. For example, "0; 3010;x" gives {0, 3010}, and duplicates
        /// collapse in the HashSet. Null, empty or fully unparsable input such as "x;y" falls back
        /// to the single value CommonConstants.PROCESS_RIGHT_EXITCODE, so the returned set is never
        /// empty.
        /// </summary>
        private static HashSet<int> analyzeExitCodeString(string input)
        {
            HashSet<int> codes = new HashSet<int>();

            if (string.IsNullOrEmpty(input) == false)
            {
                string[] data = input.Split(';');

                foreach (string item in data)
                {
                    int code;
                    if (int.TryParse(item, out code))
                    {
                        codes.Add(code);
                    }
                }
            }

            if (codes.Count == 0)
            {
                codes.Add(CommonConstants.PROCESS_RIGHT_EXITCODE);
            }

            return codes;
        }

        #region object

        /// <summary>
        /// Compares every XML-serialized setting through the backing fields; Id, Name and Accepted
        /// are left out. Strings compare ordinally, so paths or commands that differ only in case
        /// are unequal.
        /// </summary>
        public bool Equals(PackageVersion other)
        {
            return other != null &&
                   packageId == other.packageId &&
                   version == other.version &&
                   clearAfterInstall == other.clearAfterInstall &&
                   destinationPath == other.destinationPath &&
                   destinationPathServer == other.destinationPathServer &&
                   exitCodesInstall == other.exitCodesInstall &&
                   exitCodesUninstall == other.exitCodesUninstall &&
                   installCommand == other.installCommand &&
                   installTimeout == other.installTimeout &&
                   restartRequired == other.restartRequired &&
                   runCommand == other.runCommand &&
                   silentInstall == other.silentInstall &&
                   sourcePath == other.sourcePath &&
                   uninstallCommand == other.uninstallCommand;
        }
        #endregion
    }
}
