/*
 * Handles the agent GUI's requests. Most methods take the GUI's client id, resolve it to a user
 * through ClientCache.Instance (or only verify it there), and pass the user on to the package,
 * process, log, download or install singletons. LoginAgentGui and LogoutAgentGui update that same
 * cache. Every method that uses ClientCache checks it for null first and then skips the work that
 * needs it, returning false, null, an empty list or a fixed state. Ping, GetInstallQueueInfo and
 * GetDownloadHistory log through PeriodicalLogger, and the other methods log through Logger.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Security;
using ZalleTor.App.Core.Files.Download;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;
using ZalleTor.App.Base.Package.Query;
using log4net;
using System.Collections.Concurrent;
using System.ServiceModel.Description;
using Microsoft.Win32;
using ZalleTor.App.Core.Packages.Applications;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.Core.Registration;

namespace ZalleTor.App.Core.Clients
{   
    /// <summary>
    /// PerCall makes WCF build a new ServiceFactory for every call, so instance fields would not
    /// survive between calls. Shared data has to be static, like version. MarshalByRefObject also
    /// lets the object be used by reference across remoting boundaries.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ServiceFactory : MarshalByRefObject, IServiceFactory
    {
        /// <summary>
        /// Filled on the first GetVersion call and kept for the lifetime of the AppDomain. It is
        /// shared by all the per-call instances.
        /// </summary>
        private static Version version;

        public ServiceInfo Ping(Guid agentGuiId)
        {
            // The IsDebugEnabled check skips building the message string when debug output is off.
            if (PeriodicalLogger.Log.IsDebugEnabled)
                PeriodicalLogger.Log.Debug("Ping agenta: " + agentGuiId);
            // updatuju cache klienta o aktuální čas komunikace, pokud ještě je identifikován
            var clientCache = ClientCache.Instance;
            // Without a cache the ping is not recorded, but the service info is still returned.
            if (clientCache != null)
                clientCache.Ping(agentGuiId);
            return ServiceInfoUtility.GetInfo();
        }

        public Version GetVersion()
        {
            // Concurrent first calls may each read the assembly version, but they store the same
            // value.
            if (version == null)
                version = Assembly.GetExecutingAssembly().GetName().Version;
            return version;
        }

        public string GetLogsDirectory()
        {
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("GetLogsDirectory() spuštěno...");
            var logPath = Base.Utility.Log4NetAnalyzer.AnalyzeLogDirectory();
            string result;
            // A relative path resolves against the current directory. For example,
            // "logs\agent.log" with current directory C:\Svc becomes C:\Svc\logs\agent.log, and
            // its directory C:\Svc\logs is returned. An empty or null path gives null.
            if (!String.IsNullOrEmpty(logPath))
                result = Path.GetDirectoryName(Path.GetFullPath(logPath));
            else
                result = null;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("GetLogsDirectory() hotovo, result = {0}.", result);
            return result;
        }

        public Boolean LoginAgentGui(Guid agentGuiId, UserInfo userInfo, ClientVariables variables)
        {
            var clientCache = ClientCache.Instance;
            // Without a cache the login reports false and nothing is stored.
            return clientCache != null ? clientCache.LoginAgentGui(agentGuiId, userInfo, variables) : false;
        }

        public void LogoutAgentGui(Guid agentGuiId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
                clientCache.LogoutAgentGui(agentGuiId);
        }

        /// <summary>
        /// Both out parameters are always assigned. When the client cache is missing, both are null
        /// and the state is UnavailablePackage.
        /// </summary>
        public ApplicationStateEnum GetApplicationLaunchInfo(Guid agentGuiId, Guid packageId, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                // The user is resolved from the client id before PackageManager fills both out
                // parameters.
                var user = clientCache.GetUserByClientId(agentGuiId);
                return PackageManager.GetApplicationLaunchInfo(packageId, user, out launchInfo, out dependencies);
            }
            launchInfo = null;
            dependencies = null;
            return ApplicationStateEnum.UnavailablePackage;
        }

        public Boolean GetApplicationsToRun(Guid agentGuiId, out List<ApplicationLaunchInfo> applications)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var user = clientCache.GetUserByClientId(agentGuiId);
                return ApplicationLauncher.Instance.GetApplicationsToRun(user, out applications);
            }
            // On this path the out list is empty rather than null.
            applications = new List<ApplicationLaunchInfo>();
            return false;
        }

        public ApplicationStateEnum InstallApplication(Guid agentGuiId, Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var user = clientCache.GetUserByClientId(agentGuiId);
                return PackageManager.InstallPackageByUser(packageId, user, reinstall, uninstall, out dependencies);
            }
            dependencies = null;
            // When the cache is missing, this reports ProcessError, not UnavailablePackage as
            // GetApplicationLaunchInfo does.
            return ApplicationStateEnum.ProcessError;
        }

        /// <summary>
        /// When the cache is missing, nothing is installed and the caller gets no sign of it.
        /// </summary>
        public void InstallObsoletePackage(Guid agentGuiId, Guid packageId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var user = clientCache.GetUserByClientId(agentGuiId);
                PackageManager.InstallObsoletePackage(packageId, user);
            }
        }

        public void KillProcessTree(Guid agentGuiId, Int32 processId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                // The client id is verified first, and then processId goes straight to
                // ProcessUtility.
                clientCache.VerifyClientId(agentGuiId);
                ZalleTor.App.Base.Utility.ProcessUtility.KillProcessTree(processId);
            }
        }

        public Boolean GetProcessToRun(Guid agentGuiId, out AgentProcess agentProcess)
        {
            var clientCache = ClientCache.Instance;
            var clientProcessSupplier = ClientProcessSupplier.Instance;
            // Both singletons are required. If either one is null, agentProcess is null and the
            // result is false.
            if (clientCache != null && clientProcessSupplier != null)
            {
                // pokud je klient ok, tak zkusím dát procesy k dispozici
                clientCache.VerifyClientId(agentGuiId);
                // Verification runs before the supplier is asked, so an unverified id never
                // reaches GetProcessToRun.
                return clientProcessSupplier.GetProcessToRun(agentGuiId, out agentProcess);
            }
            agentProcess = null;
            return false;
        }

        public void CommitPickup(Guid agentGuiId, Guid agentProcessId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                clientCache.VerifyClientId(agentGuiId);
                // The supplier receives the same agentGuiId that was just verified.
                ClientProcessSupplier.Instance.CommitPickup(agentGuiId, agentProcessId);
            }
        }

        public void SaveProcessResult(Guid agentGuiId, Guid agentProcessId, Int32? exitCode, String errorMessage)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                clientCache.VerifyClientId(agentGuiId);
                ClientProcessSupplier.Instance.SaveProcessResult(agentGuiId, agentProcessId, exitCode, errorMessage);
            }
        }

        public List<UserPackage> GetUserPackages(Guid agentGuiId)
        {
            var clientCache = ClientCache.Instance;
            var packageCache = UserPackageCache.Instance;
            // An empty list is returned when either cache is missing.
            if (clientCache != null && packageCache != null)
            {
                var user = clientCache.GetUserByClientId(agentGuiId);
                return packageCache.GetUserPackageList(user);
            }
            return new List<UserPackage>();
        }

        public UserPackage GetUserPackage(Guid agentGuiId, Guid packageId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var user = clientCache.GetUserByClientId(agentGuiId);
                return UserPackageCache.Instance.GetUserPackage(user, packageId);
            }
            return null;
        }

        public void RefreshAll(Guid agentGuiId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var userInfo = clientCache.GetUserByClientId(agentGuiId);

                // The resolved user is handed to the runtime's RequirementHandler, and the caller
                // gets nothing back.
                ServiceRuntime.Instance.RequirementHandler.AddRequest(userInfo);
            }
        }

        public string GetPackageName(Guid agentGuidId, Guid packageId)
        {
            string result = null;
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("GetPackageName() spuštěno, id = {0}", packageId);
            var packageCache = Packages.PackageCache.Instance;
            var clientCache = ClientCache.Instance;
            if (clientCache != null && packageCache != null)
            {
                // The package lookup happens only after the client id has gone through the cache.
                clientCache.GetUserByClientId(agentGuidId);
                var packageState = packageCache.GetById(packageId);
                // The result stays null when the package state or its Package is missing.
                if (packageState != null && packageState.Package != null)
                    result = packageState.Package.Name;
            }
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("GetPackageName() hotovo, result = {0}", result);
            return result;
        }

        public ServiceProperties GetServiceProperties()
        {
            // No client id is needed, and the runtime's properties are returned as they are.
            return ServiceRuntime.Properties;
        }

        /// <summary>
        /// Nutí službu se přihlásit k serveru. Pokud není služba přihlášena k serveru, a zároveň není
        /// povolen automatický pokus spojení s ním, kvůli chybě spojení, anebo předchozí neúspěšné verzi
        /// kompatibility.
        /// </summary>
        public bool TryConnectToServer()
        {
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("TryConnectToServer() spuštěno...");
            // The result from RegistrationWorker is logged and then returned unchanged.
            bool result = RegistrationWorker.Instance.TryReconnectToServer(true);
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("TryConnectToServer() hotovo, result = " + result);

            return result;
        }

        public List<ServiceLogCacheItem> GetUserLogList(Guid agentGuiId)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var userInfo = clientCache.GetUserByClientId(agentGuiId);
                return ServiceLogCache.Instance.GetUserLogList(userInfo);
            }
            return new List<ServiceLogCacheItem>();
        }

        public void ProcessDependencies(Guid agentGuiId, PackageDependenciesInfo definition, bool doLaunch)
        {
            var clientCache = ClientCache.Instance;
            if (clientCache != null)
            {
                var userInfo = clientCache.GetUserByClientId(agentGuiId);
                // The definition and doLaunch pass through unchanged with the resolved user.
                PackageManager.ProcessDependencies(definition, userInfo, doLaunch);
            }
        }

        public InstallQueueInfo GetInstallQueueInfo(Guid agentId)
        {
            try
            {
                if (PeriodicalLogger.Log.IsDebugEnabled)
                    PeriodicalLogger.Log.DebugFormat("GetInstallQueueInfo() spuštěno, agentId = {0}", agentId);
                InstallQueueInfo result;
                var clientCache = ClientCache.Instance;
                var packageInstaller = ServicePackageInstaller.Instance;
                if (clientCache != null && packageInstaller != null)
                {
                    // The client id is resolved before the installer's state is read.
                    clientCache.GetUserByClientId(agentId);
                    result = packageInstaller.GetCurrentState();
                }
                else
                    result = null;
                if (PeriodicalLogger.Log.IsDebugEnabled)
                    PeriodicalLogger.Log.DebugFormat("GetInstallQueueInfo() hotovo, result = {0}", result);
                return result;
            }
            catch (Exception ex)
            {
                // Errors go to Logger rather than PeriodicalLogger, and the bare throw keeps the
                // original stack trace.
                Logger.Log.Error("Chyba při GetInstallQueueInfo()!", ex);
                throw;
            }
        }

        public List<DownloadedFileDto> GetDownloadHistory(Guid agentId)
        {
            try
            {
                if (PeriodicalLogger.Log.IsDebugEnabled)
                    PeriodicalLogger.Log.DebugFormat("GetDownloadHistory() spuštěno, agentId = {0}", agentId);
                List<DownloadedFileDto> result;
                var clientCache = ClientCache.Instance;
                var downloadCache = FileDownloadCache.Instance;
                if (clientCache != null && downloadCache != null)
                {
                    clientCache.GetUserByClientId(agentId);
                    result = downloadCache.GetFileHistory();
                }
                else
                    result = null;
                if (PeriodicalLogger.Log.IsDebugEnabled)
                    PeriodicalLogger.Log.DebugFormat("GetDownloadHistory() hotovo, result = {0}", result != null ? result.Count : 0);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při GetDownloadHistory()!", ex);
                throw;
            }
        }

        public string GetServiceDebugInfo()
        {
            // No client id is checked here.
            return ServiceInfoUtility.GetServiceDebugInfo();
        }
    }
}
