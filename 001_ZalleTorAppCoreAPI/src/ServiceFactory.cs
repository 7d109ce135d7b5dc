/*
 * Defines the service contract between an agent GUI and the agent service, along with ServiceInfo,
 * the result of Ping. Most operations take the calling GUI's id as their first argument.
 * LoginAgentGui takes the same id together with user info and client variables, and LogoutAgentGui
 * takes it alone. Several operations return their results through out parameters alongside a state
 * or bool return value.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ZalleTor.App.Base.Evidence;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Remoting;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;

namespace ZalleTor.App.CoreAPI {
    #region Member classes
    /// <summary>
    /// Serializable result of Ping; its only data is the connected flag.
    /// </summary>
    [Serializable]
    public class ServiceInfo {
        private bool isFullyConnected;
        
        public bool IsFullyConnected {
            get { return isFullyConnected; }
            set { isFullyConnected = value; }
        }
    } 
    #endregion

    /// <summary>
    /// Marked as a WCF service contract, so the members carrying OperationContract are the
    /// operations exposed to clients, and every member here carries it.
    /// </summary>
    [ServiceContract]
    public interface IServiceFactory
    {
        [OperationContract]
        ServiceInfo Ping(Guid agentGuiId);
        [OperationContract]
        Version GetVersion();
        [OperationContract]
        string GetLogsDirectory();
        [OperationContract]
        bool LoginAgentGui(Guid agentGuiId, UserInfo userInfo, ClientVariables variables);
        [OperationContract]
        void LogoutAgentGui(Guid agentGuiId);
        /// <summary>
        /// Instaluje/Aktualizací/Odinstaluje danou aplikaci.
        /// </summary>
        [OperationContract]
        ApplicationStateEnum InstallApplication(Guid agentGuiId, Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies);
        [OperationContract]
        void InstallObsoletePackage(Guid agentGuiId, Guid packageId);
        /// <summary>
        /// Like InstallApplication, it returns an ApplicationStateEnum and fills a
        /// PackageDependenciesInfo out value. That object is the type ProcessDependencies accepts
        /// back, together with a doLaunch flag.
        /// </summary>
        [OperationContract]
        ApplicationStateEnum GetApplicationLaunchInfo(Guid agentGuiId, Guid packageId, out ApplicationLaunchInfo launchInfo,out PackageDependenciesInfo dependencies);
        [OperationContract]
        bool GetApplicationsToRun(Guid agentGuiId, out List<ApplicationLaunchInfo> applications);
        [OperationContract]
        List<UserPackage> GetUserPackages(Guid agentGuiId);
        [OperationContract]
        UserPackage GetUserPackage(Guid agentGuiId, Guid packageId);
        /// <summary>
        /// Zahájí opakovanou instalaci všech balíček nainstalovaných nad agentem.
        /// </summary>
        [OperationContract]
        void RefreshAll(Guid agentGuiId);
        [OperationContract]
        string GetPackageName(Guid agentGuidId, Guid packageId);
        /// <summary>
        /// Takes a plain integer process id, not the Guid of an AgentProcess.
        /// </summary>
        [OperationContract]
        void KillProcessTree(Guid agentGuiId, int processId);
        /// <summary>
        /// The AgentProcess returned here is referred to afterwards only by its Id, in CommitPickup
        /// and SaveProcessResult.
        /// </summary>
        [OperationContract]
        bool GetProcessToRun(Guid agentGuiId, out AgentProcess agentProcess);
        [OperationContract]
        void CommitPickup(Guid agentGuiId, Guid agentProcessId);
        /// <summary>
        /// exitCode is nullable, so it can carry the null code that startProcess reports on an
        /// empty command, a timeout or a handled failure, with errorMessage holding the reason.
        /// </summary>
        [OperationContract]
        void SaveProcessResult(Guid agentGuiId, Guid agentProcessId, int? exitCode, string errorMessage);
        [OperationContract]
        ServiceProperties GetServiceProperties();
        [OperationContract]
        bool TryConnectToServer();
        [OperationContract]
        List<ServiceLogCacheItem> GetUserLogList(Guid agentGuiId);
        [OperationContract]
        void ProcessDependencies(Guid agentGuiId, PackageDependenciesInfo definition, bool doLaunch);
        /// <summary>
        /// Získá informace o aktuálním stavu instalační fronty.
        /// </summary>
        [OperationContract]
        InstallQueueInfo GetInstallQueueInfo(Guid agentId);
        [OperationContract]
        List<Files.DownloadedFileDto> GetDownloadHistory(Guid agentId);
        [OperationContract]
        string GetServiceDebugInfo();

    }
}
