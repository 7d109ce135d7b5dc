/*
 * Implements IServiceFactory over WCF. Each member reads WCFController.ServiceFactory once into a
 * local, makes the one matching call on it, and releases it in a finally block through
 * closeChannel. The same pattern repeats for every operation, so channel cleanup lives in a single
 * place and the class itself holds no state. closeChannel casts the object to
 * ICommunicationObject, so whatever WCFController supplies must implement that interface.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Variables;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Log;
using System.ServiceModel;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Client.Service
{
    public class WCFServiceProvider : IServiceFactory
    {
        #region IServiceFactory Members

        /// <summary>
        /// Close also runs when the call throws; a channel in the faulted state is aborted instead,
        /// so the original exception is kept.
        /// </summary>
        public ServiceInfo Ping(Guid agentId)
        {
            // The channel is kept in a local so that the finally block closes the same object that
            // made the call, not whatever the property returns later.
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.Ping(agentId);
            }
            finally
            {
                // The return value is computed before finally runs; if closing then throws, that
                // exception replaces the successful result.
                closeChannel(srv);
            }
        }
        public Version GetVersion()
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.GetVersion();
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public string GetLogsDirectory()
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The reply string is fully received before the channel is closed, so the caller
                // can use it afterward.
                return srv.GetLogsDirectory();
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public bool LoginAgentGui(Guid agentId, UserInfo userInfo, ClientVariables variables)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // LoginAgentGui and LogoutAgentGui each read and close a channel separately, and
                // this class keeps nothing open between the two calls.
                return srv.LoginAgentGui(agentId, userInfo, variables);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public void LogoutAgentGui(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // Even a void call closes its channel in finally, so an exception from
                // LogoutAgentGui still releases it.
                srv.LogoutAgentGui(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public ApplicationStateEnum InstallApplication(Guid agentId, Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The out dependencies value is assigned by the call inside try, so it is set
                // whenever this method returns normally.
                return srv.InstallApplication(agentId, packageId, reinstall, uninstall, out dependencies);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public void InstallObsoletePackage(Guid agentId, Guid packageId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // No result comes back, so success is signalled only by not throwing.
                srv.InstallObsoletePackage(agentId, packageId);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public ApplicationStateEnum GetApplicationLaunchInfo(Guid agentId, Guid packageId, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // Both out values come from the single remote call; if it throws, the caller
                // receives neither.
                return srv.GetApplicationLaunchInfo(agentId, packageId, out launchInfo, out dependencies);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public bool GetApplicationsToRun(Guid agentId, out System.Collections.Generic.List<ZalleTor.App.CoreAPI.Applications.ApplicationLaunchInfo> applications)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The list in applications arrives with the reply, so it stays usable after the
                // channel is closed.
                return srv.GetApplicationsToRun(agentId, out applications);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public List<UserPackage> GetUserPackages(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // Package lists are deserialized from the reply, so closing the channel does not
                // affect the returned objects.
                return srv.GetUserPackages(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public UserPackage GetUserPackage(Guid agentId, Guid packageId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // A null reply for this package id is returned to the caller as is.
                return srv.GetUserPackage(agentId, packageId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public void RefreshAll(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // Nothing is returned, but exceptions from the call or from closing still reach
                // the caller.
                srv.RefreshAll(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public string GetPackageName(Guid agentId, Guid packageId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The name comes from the service on each call; nothing is cached here.
                return srv.GetPackageName(agentId, packageId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public void KillProcessTree(Guid agentId, int processId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The process id goes to the service unchanged, and no local process is touched
                // here.
                srv.KillProcessTree(agentId, processId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public bool GetProcessToRun(Guid agentId, out AgentProcess agentProcess)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // Returns the service's answer, with agentProcess filled from the reply.
                return srv.GetProcessToRun(agentId, out agentProcess);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public void CommitPickup(Guid agentId, Guid agentProcessId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                srv.CommitPickup(agentId, agentProcessId);
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public void SaveProcessResult(Guid agentId, Guid agentProcessId, int? exitCode, string errorMessage)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // A null exitCode or errorMessage is passed through unchanged to the service.
                srv.SaveProcessResult(agentId, agentProcessId, exitCode, errorMessage);
            }
            finally
            {
                closeChannel(srv);
            }
        }


        public ServiceProperties GetServiceProperties()
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.GetServiceProperties();
            }
            finally
            {
                closeChannel(srv);
            }
        }
        public bool TryConnectToServer()
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.TryConnectToServer();
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public List<ServiceLogCacheItem> GetUserLogList(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.GetUserLogList(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        [OperationContract]
        public void ProcessDependencies(Guid agentId, PackageDependenciesInfo definition, bool doLaunch)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                srv.ProcessDependencies(agentId, definition, doLaunch);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public InstallQueueInfo GetInstallQueueInfo(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The queue info is a snapshot from the reply, taken once per call.
                return srv.GetInstallQueueInfo(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public List<DownloadedFileDto> GetDownloadHistory(Guid agentId)
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                return srv.GetDownloadHistory(agentId);
            }
            finally
            {
                closeChannel(srv);
            }
        }

        public string GetServiceDebugInfo()
        {
            IServiceFactory srv = WCFController.ServiceFactory;
            try
            {
                // The debug text is returned exactly as the service sends it.
                return srv.GetServiceDebugInfo();
            }
            finally
            {
                closeChannel(srv);
            }
        }

        #endregion

        private static void closeChannel(IServiceFactory srv)
        {
            // The direct cast throws InvalidCastException if srv is not an ICommunicationObject.
            ICommunicationObject channel = (ICommunicationObject)srv;
            // A faulted channel is only aborted, because Close on it would throw
            // CommunicationObjectFaultedException.
            if (channel.State == CommunicationState.Faulted)
            {
                channel.Abort();
                return;
            }
            try
            {
                // Close waits for the channel to shut down gracefully and can fail, for example on
                // a timeout or a communication error.
                channel.Close();
            }
            catch
            {
                // Abort frees the channel after a failed Close, and the rethrow passes the close
                // error to the caller. When this runs inside a finally after the call itself
                // threw, this error replaces the call's exception.
                channel.Abort();
                throw;
            }
        }
    }
}
