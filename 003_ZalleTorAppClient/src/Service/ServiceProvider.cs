/*
 * Routes every server call made by the client through one service object that is picked on first
 * use: a WCF-based provider when WCFController.WCFUsed is set, otherwise a remoting-based one.
 * Most methods share one shape. When debug logging is on, they log the method name and arguments,
 * then forward the call, log the result and return it. If the provider throws, the error is logged
 * with the exception and rethrown to the caller. Calls that belong to this client pass
 * AgentGuiRuntime.Id as their first argument. GetVersion, GetLogsDirectory, GetServiceProperties,
 * TryConnectToServer and GetServiceDebugInfo are called without it.
 */
using System;
using System.Collections.Generic;

using log4net;

using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;

namespace ZalleTor.App.Client.Service
{
	/// <summary>
	/// Poskytuje přístup ke službám na serveru.
	/// </summary>
	public static class ServiceProvider
	{
		/// <summary>
		/// Logger pro interní účely.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(ServiceProvider));

		/// <summary>
		/// Vrací aktivní Factory.
		/// </summary>
		private static IServiceFactory ActiveProvider
		{
			// The provider is created lazily, so WCFController.WCFUsed is read only on the first
			// access to this property. After that the cached instance is reused for the life of
			// the process, and a later change of WCFUsed does not switch transports.
			get {
				if (activeProvider == null) {
					if (WCFController.WCFUsed)
						activeProvider = new WCFServiceProvider();
					else
						activeProvider = new RemotingServiceProvider();
				}
				// Every public method reaches the server through this returned instance; none of
				// them touches the activeProvider field directly.
				return activeProvider;
			}
		}

		/// <summary>
		/// Aktivní provider factory.
		/// </summary>
		private static IServiceFactory activeProvider;
		
		/// <summary>
		/// Vrací informace o existenci klienta.
		/// </summary>
		public static ServiceInfo Ping()
		{
			// Ping is the only method here with no logging and no try/catch, so a failure reaches
			// the caller without an error entry in this class's log.
			return ActiveProvider.Ping(AgentGuiRuntime.Id);
		}

		/// <summary>
		/// Metoda vraci verzi serveru.
		/// </summary>
		/// <returns>verze serveru</returns>
		public static Version GetVersion()
		{
			// Each debug line is guarded by IsDebugEnabled, so no formatting work is done when
			// debug logging is off.
			if (log.IsDebugEnabled)
				log.Debug("GetVersion() spuštěno...");
			try {
				Version result = ActiveProvider.GetVersion();
				if (log.IsDebugEnabled)
					log.DebugFormat("GetVersion() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetVersion()!", ex);
				// A bare throw rethrows the original exception with its stack trace intact. The
				// caller still has to handle the failure; logging here only adds an error record
				// before it propagates. The same applies to every catch block below.
				throw;
			}
		}

		/// <summary>
		/// Vrací adresář, kde se mají logovat informace o Agentech.
		/// </summary>
		/// <returns>Adresář s logy.</returns>
		public static string GetLogsDirectory()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetLogsDirectory() spuštěno...");
			try {
				string result = ActiveProvider.GetLogsDirectory();
				if (log.IsDebugEnabled)
					log.DebugFormat("GetLogsDirectory() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetLogsDirectory()!", ex);
				throw;
			}
		}

        /// <summary>
        /// Provede login AgentGui na server.
        /// </summary>
        /// <param name="userInfo">Objekt s Windows session info.</param>
        public static bool LoginAgentGui(UserInfo userInfo)
		{
			if (log.IsDebugEnabled) {
				log.Debug("LoginAgentGui() spuštěno...");
                log.DebugFormat("  userInfo = {0}", userInfo);
			}
			try {
				// ClientVariables.GetVariables() is evaluated again on each login and sent to the
				// server together with the client id and the session info.
				bool result = ActiveProvider.LoginAgentGui(AgentGuiRuntime.Id, userInfo, ClientVariables.GetVariables());
				if (log.IsDebugEnabled)
					log.DebugFormat("LoginAgentGui() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v LoginAgentGui()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Odhlášení AgentGui od servru.
		/// </summary>
		public static void LogoutAgentGui()
		{
			if (log.IsDebugEnabled) {
				log.Debug("LogoutAgentGui() spuštěno...");
			}
			try {
				// Logout returns nothing, so success is known only because no exception was
				// raised.
				ActiveProvider.LogoutAgentGui(AgentGuiRuntime.Id);
				if (log.IsDebugEnabled)
					log.DebugFormat("LogoutAgentGui() hotovo.");
			}
			catch (Exception ex) {
				log.Error("Chyba v LogoutAgentGui()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Požádá server o instalaci nebo uninstalaci aplikace.
		/// </summary>
		public static ApplicationStateEnum InstallApplication(Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
		{
			if (log.IsDebugEnabled) {
				log.Debug("InstallApplication() spuštěno...");
				log.DebugFormat("  packageId = {0}", packageId);
				log.DebugFormat("  reinstall = {0}", reinstall);
				log.DebugFormat("  uninstall = {0}", uninstall);
			}
			try {
				// The provider fills dependencies as an out parameter, and it is forwarded
				// unchanged. It is not written to the debug log; only the returned state is
				// logged.
				ApplicationStateEnum result = ActiveProvider.InstallApplication(AgentGuiRuntime.Id, packageId, reinstall, uninstall, out dependencies);
				if (log.IsDebugEnabled)
					log.DebugFormat("InstallApplication() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v InstallApplication()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Naplánuje instalaci aktualizace, kterou potřebuje.
		/// </summary>
		/// <param name="packageId">Id obsolete balíčku.</param>
		public static void InstallObsoletePackage(Guid packageId)
		{
			if (log.IsDebugEnabled) {
				log.Debug("InstallObsoletePackage() spuštěno...");
				log.DebugFormat("  packageId = {0}", packageId);
			}
			try {
				// Unlike most methods here, no completion line is logged on success. The log then
				// shows only the start entry, or the start entry followed by an error.
				ActiveProvider.InstallObsoletePackage(AgentGuiRuntime.Id, packageId);
			}
			catch (Exception ex) {
				log.Error("Chyba v InstallObsoletePackage()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Vrací cestu k exe souboru aplikace ze zadaného balíčku.
		/// Také vrací stav aplikace.
		/// </summary>
		public static ApplicationStateEnum GetApplicationLaunchInfo(Guid packageId, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
		{
			if (log.IsDebugEnabled) {
				log.Debug("GetApplicationLaunchInfo() spuštěno...");
				log.DebugFormat("  packageId = {0}", packageId);
			}
			try {
				// Both launchInfo and dependencies come from the provider as out parameters. Only
				// the result state and launchInfo are logged; dependencies is returned to the
				// caller without being logged.
				ApplicationStateEnum result = ActiveProvider.GetApplicationLaunchInfo(AgentGuiRuntime.Id, packageId, out launchInfo, out dependencies);
				if (log.IsDebugEnabled) {
					log.DebugFormat("GetApplicationLaunchInfo() hotovo, result = {0}.", result);
					log.DebugFormat("  launchInfo = {0}", launchInfo);
				}
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetApplicationLaunchInfo()!", ex);
				throw;
			}
		}

        /// <summary>
		/// Vrací aplikace, kterou mají být spuštěny.
		/// </summary>
		public static bool GetApplicationsToRun(out List<ApplicationLaunchInfo> applications)
		{
			if (log.IsDebugEnabled) {
				log.Debug("GetApplicationsToRun() spuštěno...");
			}
			try {
                // The boolean result and the list are separate outputs. The caller should check
                // the list for null independently of the result.
                bool result = ActiveProvider.GetApplicationsToRun(AgentGuiRuntime.Id, out applications);
				if (log.IsDebugEnabled) {
					log.DebugFormat("GetApplicationsToRun() hotovo, result = {0}.", result);
                    // If the provider returns a null list, the count is logged as 0 so the debug
                    // line cannot throw. A null list and an empty list therefore produce the same
                    // log entry.
                    log.DebugFormat("  applications.Count = {0}", applications != null ? applications.Count : 0);
				}
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetApplicationsToRun()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Vrací seznam balíčků agenta.
		/// </summary>
		public static List<UserPackage> GetUserPackages()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetUserPackages() spuštěno...");
			try {
				List<UserPackage> result = ActiveProvider.GetUserPackages(AgentGuiRuntime.Id);
				if (log.IsDebugEnabled)
					log.DebugFormat("GetUserPackages() hotovo, result = {0}.", result != null ? result.Count : 0);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetUserPackages()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Vrací jeden UserPackage.
		/// </summary>
		public static UserPackage GetUserPackage(Guid packageId)
		{
			if (log.IsDebugEnabled) {
				log.Debug("GetUserPackage() spuštěno...");
				log.DebugFormat("  packageId = {0}", packageId);
			}
			try {
				UserPackage result = ActiveProvider.GetUserPackage(AgentGuiRuntime.Id, packageId);
				if (log.IsDebugEnabled)
					log.DebugFormat("GetUserPackage() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetUserPackage()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Požádá server o obnovení dat pro daného agenta.
		/// </summary>
		public static void RefreshAll()
		{
			if (log.IsDebugEnabled)
				log.Debug("RefreshAll() spuštěno...");
			try {
				// Nothing is returned. Any refreshed data has to be fetched afterwards with
				// separate calls such as GetUserPackages.
				ActiveProvider.RefreshAll(AgentGuiRuntime.Id);
				if (log.IsDebugEnabled)
					log.DebugFormat("RefreshAll() hotovo.");
			}
			catch (Exception ex) {
				log.Error("Chyba v RefreshAll()!", ex);
				throw;
			}
		}

        /// <summary>
        /// Vrací název balíčku z jeho ID. 
        /// </summary>
        /// <param name="packageId">Id balíčku</param>
        /// <returns>Název balíčku</returns>
        public static string GetPackageName(Guid packageId)
        {
        	if (log.IsDebugEnabled)
        		log.Debug("GetPackageName() spuštěno...");
        	try {
				// The lookup is made by id on the provider's side. Whatever it returns, null
				// included, is logged and returned unchanged.
				string result = ActiveProvider.GetPackageName(AgentGuiRuntime.Id, packageId);
        		if (log.IsDebugEnabled)
        			log.DebugFormat("GetPackageName() hotovo, result = {0}", result);
        		return result;
        	}
        	catch (Exception ex) {
        		log.Error("Chyba v GetPackageName()!", ex);
        		throw;
        	}
        }

		/// <summary>
		/// Ukončí proces pomocí vzdáleného volání na serveru.
		/// </summary>
		public static void KillProcessTree(int processId)
		{
			if (log.IsDebugEnabled) {
				log.Debug("KillProcessTree() spuštěno...");
                log.DebugFormat("  processId = {0}", processId);
			}
			try {
				// The process id is passed to the provider as given; this method makes no local
				// check on it.
				ActiveProvider.KillProcessTree(AgentGuiRuntime.Id, processId);
				if (log.IsDebugEnabled)
					log.DebugFormat("KillProcessTree() hotovo");
			}
			catch (Exception ex) {
				log.Error("Chyba v KillProcessTree()!", ex);
				throw;
			}
		}

		/// <summary>
		/// GetProcessToRun
		/// </summary>
		public static bool GetProcessToRun(out AgentProcess agentProcess)
		{
			if (log.IsDebugEnabled) {
				log.Debug("GetProcessToRun() spuštěno...");
			}
			try {
				// agentProcess is an out parameter filled by the provider. It is logged, through
				// its ToString, together with the boolean result.
				bool result = ActiveProvider.GetProcessToRun(AgentGuiRuntime.Id, out agentProcess);
				if (log.IsDebugEnabled) {
					log.DebugFormat("GetProcessToRun() hotovo, result = {0}.", result);
                    log.DebugFormat("  agentProcess = {0}", agentProcess);
				}
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetProcessToRun()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// CommitPickup
		/// </summary>
		public static void CommitPickup(Guid agentProcessId)
		{
			if (log.IsDebugEnabled) {
				log.Debug("CommitPickup() spuštěno...");
                log.DebugFormat("  agentProcessId = {0}", agentProcessId);
			}
			try {
				// Only the agent process id is sent, together with the client id; this method
				// returns nothing.
				ActiveProvider.CommitPickup(AgentGuiRuntime.Id, agentProcessId);
				if (log.IsDebugEnabled)
					log.DebugFormat("CommitPickup() hotovo.");
			}
			catch (Exception ex) {
				log.Error("Chyba v CommitPickup()!", ex);
				throw;
			}
		}

		/// <summary>
		/// SaveProcessResult
		/// </summary>
		public static void SaveProcessResult(Guid agentProcessId, int? exitCode, string errorMessage)
		{
			if (log.IsDebugEnabled) {
				log.Debug("SaveProcessResult() spuštěno...");
                log.DebugFormat("  agentProcessId = {0}", agentProcessId);
                // exitCode is nullable and forwarded as is. A null value shows up as an empty
                // field in the debug line, because string formatting writes null arguments as
                // empty text.
                log.DebugFormat("  exitCode = {0}", exitCode);
                log.DebugFormat("  errorMessage = {0}", errorMessage);
			}
			try {
				ActiveProvider.SaveProcessResult(AgentGuiRuntime.Id, agentProcessId, exitCode, errorMessage);
				if (log.IsDebugEnabled)
					log.DebugFormat("SaveProcessResult() hotovo.");
			}
			catch (Exception ex) {
				log.Error("Chyba v SaveProcessResult()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Vrací vlastnosti serveru.
		/// </summary>
		public static ServiceProperties GetServiceProperties()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetServiceProperties() spuštěno...");
			try {
				// This call carries no client id, so the properties requested are not tied to any
				// one client.
				ServiceProperties result = ActiveProvider.GetServiceProperties();
				if (log.IsDebugEnabled)
					log.DebugFormat("GetServiceProperties() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetServiceProperties()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Zkusí se připojit k serveru.
		/// </summary>
		public static bool TryConnectToServer()
		{
			if (log.IsDebugEnabled)
				log.Debug("TryConnectToServer() spuštěno...");
			try {
				// A failed connection can appear either as a false result or as a rethrown
				// exception. A caller has to handle both outcomes.
				bool result = ActiveProvider.TryConnectToServer();
				if (log.IsDebugEnabled)
					log.DebugFormat("TryConnectToServer() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v TryConnectToServer()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Vrací seznam logů agenta.
		/// </summary>
		public static List<ServiceLogCacheItem> GetUserLogList()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetUserLogList() spuštěno...");
			try {
				List<ServiceLogCacheItem> result = ActiveProvider.GetUserLogList(AgentGuiRuntime.Id);
				if (log.IsDebugEnabled)
					log.DebugFormat("GetUserLogList() hotovo, result = {0}.", result != null ? result.Count : 0);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetUserLogList()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// ProcessDependencies
		/// </summary>
		public static void ProcessDependencies(PackageDependenciesInfo definition, bool doLaunch)
		{
			if (log.IsDebugEnabled)
				log.Debug("ProcessDependencies() spuštěno...");
			try {
				// Both the definition and the doLaunch flag are forwarded unchanged. No completion
				// line is logged on success.
				ActiveProvider.ProcessDependencies(AgentGuiRuntime.Id, definition, doLaunch);
			}
			catch (Exception ex) {
				log.Error("Chyba v ProcessDependencies()!", ex);
				throw;
			}
		}

		/// <summary>
		/// GetInstallQueueInfo
		/// </summary>
		public static InstallQueueInfo GetInstallQueueInfo()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetInstallQueueInfo() spuštěno...");
			try {
				// The queue info is requested for this client's id and then logged through its
				// ToString.
				InstallQueueInfo result = ActiveProvider.GetInstallQueueInfo(AgentGuiRuntime.Id);
				if (log.IsDebugEnabled)
					log.DebugFormat("GetInstallQueueInfo() hotovo, result = {0}.", result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetInstallQueueInfo()!", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Vrací seznam stažených souborů.
		/// </summary>
		public static List<DownloadedFileDto> GetDownloadHistory()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetDownloadHistory() spuštěno...");
			try {
				List<DownloadedFileDto> result = ActiveProvider.GetDownloadHistory(AgentGuiRuntime.Id);
				// As with the other list calls, a null result is logged as a count of 0 and
				// returned as null.
				if (log.IsDebugEnabled)
					log.DebugFormat("GetDownloadHistory() hotovo, result = {0}.", result != null ? result.Count : 0);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetDownloadHistory()!", ex);
				throw;
			}
		}

		/// <summary>
		/// Vrací debugovací informace o stavu serveru.
		/// </summary>
		public static string GetServiceDebugInfo()
		{
			if (log.IsDebugEnabled)
				log.Debug("GetServiceDebugInfo() spuštěno...");
			try {
                string result = ActiveProvider.GetServiceDebugInfo();
                // The debug info is written at Info level through the shared Logger.Log, not this
                // class's log, so it is recorded even when debug logging is off. No completion
                // debug line is logged for this method.
                Logger.Log.Info(result);
				return result;
			}
			catch (Exception ex) {
				log.Error("Chyba v GetServiceDebugInfo()!", ex);
				throw;
			}
		}
	}
}
