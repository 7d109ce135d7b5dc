/*
 * Implements IServiceFactory by passing every call straight to the factory returned by
 * FactoriesProvider.GetServiceFactory, with arguments, out parameters, return values and
 * exceptions unchanged. The class holds no fields, so separate instances behave alike. Unlike
 * WCFServiceProvider, nothing is closed or released after a call.
 */
using System;
using System.Collections.Generic;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;
using ZalleTor.App.Base.Package.Query;

namespace ZalleTor.App.Client.Service
{
    public class RemotingServiceProvider: IServiceFactory
    {
        /// <summary>
        /// This is a static getter rather than a stored field, so GetServiceFactory runs again on
        /// every member call and a change in what it returns takes effect at once.
        /// </summary>
        static IServiceFactory factory { get { return FactoriesProvider.GetServiceFactory(); } }
       #region IServiceFactory Members

        public ServiceInfo Ping(Guid agentId)
        {
            // There is no try or catch around any call, so an exception from the target reaches
            // the caller as thrown.
            return factory.Ping(agentId);
        }
        public Version GetVersion()
        {
            return factory.GetVersion();
        }
        public string GetLogsDirectory()
        {
            return factory.GetLogsDirectory();
        }

        public bool LoginAgentGui(Guid agentId, UserInfo userInfo, ClientVariables variables)
        {
            // The login result is returned exactly as the target gives it. This class keeps no
            // logged-in state, so LogoutAgentGui does not depend on an earlier login here.
            return factory.LoginAgentGui(agentId, userInfo, variables);
        }

        public void LogoutAgentGui(Guid agentId)
        {
            factory.LogoutAgentGui(agentId);
        }

        public ApplicationStateEnum InstallApplication(Guid agentId, Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
        {
            // The out value is assigned by the forwarded call itself, which satisfies C# definite
            // assignment; the same holds for every out parameter below.
            return factory.InstallApplication(agentId, packageId, reinstall, uninstall, out dependencies);
        }

        public void InstallObsoletePackage(Guid agentId, Guid packageId)
        {
            factory.InstallObsoletePackage(agentId, packageId);
        }

        public ApplicationStateEnum GetApplicationLaunchInfo(Guid agentId, Guid packageId, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
        {
            return factory.GetApplicationLaunchInfo(agentId, packageId, out launchInfo, out dependencies);
        }
        public bool GetApplicationsToRun(Guid agentId, out System.Collections.Generic.List<ZalleTor.App.CoreAPI.Applications.ApplicationLaunchInfo> applications)
        {
            return factory.GetApplicationsToRun(agentId, out applications);
        }

        public List<UserPackage> GetUserPackages(Guid agentId)
        {
            return factory.GetUserPackages(agentId);
        }

        public UserPackage GetUserPackage(Guid agentId, Guid packageId)
        {
            return factory.GetUserPackage(agentId, packageId);
        }

        public void RefreshAll(Guid agentId)
        {
            factory.RefreshAll(agentId);
        }

        public string GetPackageName(Guid agentId, Guid packageId)
        {
            return factory.GetPackageName(agentId, packageId);
        }


        public bool GetProcessToRun(Guid agentId, out AgentProcess agentProcess)
        {
            return factory.GetProcessToRun(agentId, out agentProcess);
        }

        public void CommitPickup(Guid agentId, Guid agentProcessId)
        {
            factory.CommitPickup(agentId, agentProcessId);
        }

        public void SaveProcessResult(Guid agentId, Guid agentProcessId, int? exitCode, string errorMessage)
        {
            // A null exitCode or errorMessage passes through unchanged.
            factory.SaveProcessResult(agentId, agentProcessId, exitCode, errorMessage);
        }


        public ServiceProperties GetServiceProperties()
        {
            return factory.GetServiceProperties();
        }
        public bool TryConnectToServer()
        {
            // The result is the target's own answer; no retry or connection state is kept here.
            return factory.TryConnectToServer();
        }

        public List<ServiceLogCacheItem> GetUserLogList(Guid agentId)
        {
            return factory.GetUserLogList(agentId);
        }

        public void ProcessDependencies(Guid agentId, PackageDependenciesInfo definition, bool doLaunch)
        {
            factory.ProcessDependencies(agentId, definition, doLaunch);
        }

        public InstallQueueInfo GetInstallQueueInfo(Guid agentId)
        {
            return factory.GetInstallQueueInfo(agentId);
        }

        public List<DownloadedFileDto> GetDownloadHistory(Guid agentId)
        {
            return factory.GetDownloadHistory(agentId);
        }

        public string GetServiceDebugInfo()
        {
            return factory.GetServiceDebugInfo();
        }

        public void KillProcessTree(Guid agentId, int processId)
        {
            // The process id is handed to the target as is, and no local process is touched here.
            factory.KillProcessTree(agentId, processId);
        }

        #endregion
    }
}
