/*
 * Holds the agent service's process-wide state. Part of it is a singleton instance with slots for
 * the scheduler, registrator, package installer, application launcher, requirement handler and
 * IAudit job. The rest is static: the configuration, the connection flags, the settings and the
 * file caches. Init, under a lock, creates the instance once, loads the serviceConfiguration
 * section and the storage paths derived from it, then initializes the caches and keepers and
 * starts the package timing job. Uninit tears these down in reverse and drops the instance. The
 * agent core fills and clears the instance slots, while the static members keep their values
 * across Uninit.
 */
using System;
using System.Configuration;
using System.IO;
using ZalleTor.App.Base;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Files.Download;
using ZalleTor.App.Core.Files.Storage;
using ZalleTor.App.Core.IAudit;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Packages.Applications;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Packages.Query;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.Core.Packages.Timing;
using ZalleTor.App.Core.Registration;
using ZalleTor.App.Core.ServiceConfiguration;
using ZalleTor.App.CoreAPI.Runtime;

namespace ZalleTor.App.Core.Runtime
{
    /// <summary>
    /// Runtime služby agenta.
    /// </summary>
    public class ServiceRuntime
    {
        #region GLOBAL

        /// <summary>
        /// Lock pro singleton.
        /// </summary>
        protected static Object singletonLock = new Object();

        protected static ServiceRuntime instance;

        /// <summary>
        /// Indikuje že runtime je lokální.
        /// </summary>
        private static Boolean isLocalInstance = false;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Vytvoří singleton objektu.
        /// </summary>
        protected ServiceRuntime()
        {
        }

        #endregion

        #region INITERS

        /// <summary>
        /// Inicializuje instanci runtimu a startuje.
        /// </summary>
        internal static void Init()
        {
            // The lock makes concurrent Init calls create a single instance. A later call while an
            // instance exists changes nothing.
            lock (singletonLock)
            {
                if (ServiceRuntime.instance == null)
                {
                    isLocalInstance = true;
                    ServiceRuntime.instance = new ServiceRuntime();

                    // Configuration is loaded before any cache or keeper is initialized, and the
                    // data path is set before the default storage path that depends on it.
                    ServiceRuntime.instance.initServiceConfiguration();

                    ServiceLogCache.Init();
                    ClientCache.Init();
                    PackageCache.Init();
                    Registrykeeper.Init();
                    UserPackageCache.Init();
                    Downloader.Init();
                    Storagekeeper.Init();

                    // The timing job is started last, once every cache and keeper exists.
                    PackageTimingJob.Instance.Start();
                }
            }
        }

        /// <summary>
        /// Deinicializuje instanci runtimu.
        /// </summary>
        internal static void Uninit()
        {
            lock (singletonLock)
            {
                if (ServiceRuntime.instance != null)
                {
                    // The keepers and caches are torn down in the reverse of their Init order, and
                    // then the timing job is stopped.
                    Storagekeeper.Uninit();
                    Downloader.Uninit();
                    UserPackageCache.Uninit();
                    Registrykeeper.Uninit();
                    PackageCache.Uninit();
                    ClientCache.Uninit();
                    ServiceLogCache.Uninit();

                    PackageTimingJob.Instance.Stop();
                }

                // The instance is cleared even when it was already null, so Instance returns null
                // after any Uninit call.
                instance = null;
            }
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Instance runtimu.
        /// </summary>
        public static ServiceRuntime Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Set to true by the first Init that creates an instance; Uninit does not reset it.
        /// </summary>
        public static Boolean IsLocalInstance
        {
            get { return isLocalInstance; }
        }

        /// <summary>
        /// Registrační ID.
        /// </summary>
        public Guid RegistrationId
        {
            get { return registrationId; }
            set { registrationId = value; }
        }

        private Guid registrationId;


        public Guid SecurityToken
        {
            get { return securityToken; }
            set { securityToken = value; }
        }

        private Guid securityToken;


        /// <summary>
        /// Cesta k adresáři aplikačních dat služby.
        /// </summary>
        public String ServiceDataStoragePath
        {
            get { return serviceDataStoragePath; }
        }

        private String serviceDataStoragePath;

        /// <summary>
        /// Cesta k výchozímu adresáři pro ukládání aktualizací.
        /// </summary>
        public String DefaultStoragePath
        {
            get { return defaultStoragePath; }
        }

        private String defaultStoragePath;

        /// <summary>
        /// Runtime scheduler.
        /// </summary>
        public RuntimeScheduler Scheduler
        {
            get { return scheduler; }
            set { scheduler = value; }
        }

        private RuntimeScheduler scheduler;

        /// <summary>
        /// Registrator služby agenta.
        /// </summary>
        public RegistrationWorker Registrator
        {
            get { return registrator; }
            set { registrator = value; }
        }

        private RegistrationWorker registrator;

        /// <summary>
        /// Instalátor balíčků.
        /// </summary>
        public ServicePackageInstaller PackageInstaller
        {
            get { return packageInstaller; }
            set { packageInstaller = value; }
        }

        private ServicePackageInstaller packageInstaller;

        /// <summary>
        /// Spouštěč aplikací.
        /// </summary>
        internal ApplicationLauncher ApplicationLauncher
        {
            get { return applicationLauncher; }
            set { applicationLauncher = value; }
        }

        private ApplicationLauncher applicationLauncher;

        /// <summary>
        /// Zpracovávač požadavků na verze balíčků.
        /// </summary>
        public RequirementHandler RequirementHandler
        {
            get { return requirementHandler; }
            set { requirementHandler = value; }
        }

        private RequirementHandler requirementHandler;

        /// <summary>
        /// Cache pro load ikonek balíčku.
        /// </summary>
        public static PackageFileCache IconCache
        {
            get { return iconCache; }
        }

        /// <summary>
        /// Both file caches are static and are built when the type is first used, independently of
        /// Init and Uninit.
        /// </summary>
        private static PackageFileCache iconCache = new PackageFileCache(Constants.IconDirName, PackageFileTypeEnum.Icon);

        /// <summary>
        /// Cache pro load testovacích skriptů balíčku.
        /// </summary>
        public static PackageFileCache ScriptCache
        {
            get { return checkCache; }
        }

        private static PackageFileCache checkCache = new PackageFileCache(Constants.CheckScriptDirName, PackageFileTypeEnum.ControlScript);

        /// <summary>
        /// Job pro záznam událostí auditu IS.
        /// </summary>
        internal IAuditJob IAuditJob
        {
            get { return iAuditJob; }
            set { iAuditJob = value; }
        }

        private IAuditJob iAuditJob;


        /// <summary>
        /// Indikuje plnou verzi, platí pro tovární služby
        /// </summary>
        public Boolean IsFullVersion
        {
            // Defaults to true. Only this class or a derived one can change it or USevenUpdateId,
            // which starts as null.
            get { return isFullVersion; }
            protected set { isFullVersion = value; }
        }

        private Boolean isFullVersion = true;

        /// <summary>
        /// ID aktualizace U7.
        /// </summary>
        public Nullable<Guid> USevenUpdateId
        {
            get { return uSevenUpdateId; }
            protected set { uSevenUpdateId = value; }
        }

        private Nullable<Guid> uSevenUpdateId = null;


        public static Boolean IsRegistered
        {
            get { return isRegistered; }
            set { isRegistered = value; }
        }

        /// <summary>
        /// The connection flags are static and volatile, so a write from the registration event
        /// handler is visible to other threads. They also keep their values after Uninit.
        /// </summary>
        private static volatile Boolean isRegistered = false;

        public static Boolean IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }

        private static volatile Boolean isConnected = false;


        /// <summary>
        /// Vlastnosti služby.
        /// </summary>
        public static ServiceProperties Properties
        {
            get { return properties; }
        }

        private static ServiceProperties properties = new ServiceProperties();

        public static AgentBaseConfig Configuration
        {
            get { return ServiceRuntime.configuration; }
        }

        /// <summary>
        /// Set by initServiceConfiguration during Init, and null until then.
        /// </summary>
        protected static AgentBaseConfig configuration = null;

        internal static AgentSection LocalConfiguration
        {
            // A plain cast: a null configuration stays null, and a section of any other
            // AgentBaseConfig type throws InvalidCastException.
            get { return (AgentSection)ServiceRuntime.configuration; }
        }

        #endregion

        #region SETTINGS

        internal static Boolean IsRemotingUsed
        {
            get
            {
                // The setting is read once and cached. Boolean.TryParse ignores case, so True and
                // false both parse, while a missing value or something like yes or 1 falls back to
                // true.
                if (!isRemotingUsed.HasValue)
                {
                    Boolean remotingUsed;
                    if (Boolean.TryParse(ConfigurationManager.AppSettings["ServiceRemotingUsed"], out remotingUsed))
                    {
                        isRemotingUsed = remotingUsed;
                    }
                    else
                    {
                        // defaultně komunikujeme s GUI i SETUP klienty pomocí remotingu
                        isRemotingUsed = true;
                    }
                }
                return isRemotingUsed.Value;
            }
        }

        private static Boolean? isRemotingUsed = null;

        #endregion

        #region CONFIGURATION METHODS

        private void initServiceConfiguration()
        {
            Logger.Log.Info("Zahajuji načítání konfigurace služby.");

            // The section named serviceConfiguration is cast to AgentBaseConfig.
            // initDefaultStoragePath reads its Storage settings right after this.
            ServiceRuntime.configuration = (AgentBaseConfig)System.Configuration.ConfigurationManager.GetSection("serviceConfiguration");

            initServiceDataStoragePath();

            initDefaultStoragePath();

            Logger.Log.Info("Ukončuji načítání konfigurace služby.");
        }

        protected void initServiceDataStoragePath()
        {
            // The executable's directory, which initDefaultStoragePath uses as the base for
            // relative storage paths.
            serviceDataStoragePath = PathUtility.GetExecutingDirectory();

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("    ServiceDataStoragePath: \"{0}\"", serviceDataStoragePath);
        }

        protected virtual void initDefaultStoragePath()
        {
            String storagePath = Configuration.Storage.DefaultPath;

            // Environment variables are expanded first, and the result is combined with the data
            // directory. Example with a data directory of C:\Svc: Updates becomes C:\Svc\Updates,
            // while a rooted D:\Data stays as it is, because Path.Combine returns a rooted second
            // argument unchanged. A null or empty configured path gives String.Empty.
            if (!String.IsNullOrEmpty(storagePath))
            {
                // raw adresář
                storagePath = PathUtility.FixRawPath(storagePath);
                // A relative path lies in the service's data directory, like its registry.
                storagePath = Path.Combine(serviceDataStoragePath, PathUtility.ReplaceEnvironmentPathVariables(storagePath));

                // \test\ se změní na \test
                // \t\ -> \t
                // \t\\ -> \t
                // \test -> no change
                // \test\ -> \test
                // \test\\ -> \test
                while (storagePath.EndsWith(PathUtility.DIRECTORY_SEPARATOR))
                {
                    storagePath = storagePath.Remove(storagePath.Length - 1);
                }
            }
            else
            {
                storagePath = String.Empty;
            }

            defaultStoragePath = storagePath;

            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("    DefaultPath: \"{0}\"", defaultStoragePath);
        }

        #endregion

    }
}
