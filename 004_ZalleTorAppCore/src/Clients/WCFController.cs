/*
 * Hosts two WCF services over named pipes and shuts them down. `CreateServices` reads two endpoint
 * addresses from app settings, then opens a `ServiceFactory` host for `IServiceFactory` and, after
 * it, a `ClientUpdateFactory` host for `IU7ClientUpdater`. `Dispose` closes whichever hosts were
 * created. One shared instance is exposed through `Instance`.
 */
using System;
using System.ServiceModel;
using ZalleTor.App.CoreAPI;
using System.Configuration;
using ZalleTor.U7.UpdateAPI;
using ZalleTor.App.Core.USevenUpdate;

namespace ZalleTor.App.Core.Clients
{
	public class WCFController : IDisposable
	{
		private ServiceHost serviceHost;
		private ServiceHost uSevenUpdateService;
		/// <summary>
		/// Created eagerly when the class is first used; the public setter lets callers replace the
		/// shared instance.
		/// </summary>
		private static WCFController instance = new WCFController();

		public static WCFController Instance {
			get { return instance; }
			set { instance = value; }
		}

		private WCFController()
		{
		}

		/// <summary>
		/// Opens the hosts in order; if the first `Open` throws, the update host is never created
		/// and `uSevenUpdateService` stays null.
		/// </summary>
		internal void CreateServices()
		{
			string addr = ConfigurationManager.AppSettings["WCFServiceUrl"];
			string uSevenAddr = ConfigurationManager.AppSettings["WCFUSevenClientUpdateUrl"];
			
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Inicializace WCF služby: {0}", addr);
				Logger.Log.DebugFormat("Inicializace WCF u7 update služby: {0}", uSevenAddr);
			}
			
			// vytvořit ServiceHost
			ServiceHost host = new ServiceHost(typeof(ServiceFactory));
			
			NetNamedPipeBinding binding = new NetNamedPipeBinding();
			// Same 5-second limit as the explicit `Close` timeout in `Dispose`.
			binding.CloseTimeout = TimeSpan.FromSeconds(5);
			
			// otevírat vnější rozhraní pouze přes named-pipe!
			host.AddServiceEndpoint(typeof(IServiceFactory), binding, addr);
			// Stored before `Open`, so `Dispose` can still reach a host whose `Open` failed.
			serviceHost = host;
			serviceHost.Open();

			// WCF služba update USeven
			ServiceHost uSevenHost = new ServiceHost(typeof(ClientUpdateFactory));
			
			NetNamedPipeBinding uSevenBinding = new NetNamedPipeBinding();
			uSevenBinding.CloseTimeout = TimeSpan.FromSeconds(5);
			
			uSevenHost.AddServiceEndpoint(typeof(IU7ClientUpdater), uSevenBinding, uSevenAddr);
			uSevenUpdateService = uSevenHost;
			uSevenUpdateService.Open();
			
			
			if (Logger.Log.IsDebugEnabled) {
				Logger.Log.DebugFormat("Inicializace WCF služby dokončena");
			}
		}

		public void Dispose()
		{
			if (serviceHost != null) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.Debug("Ukončuji WCF kanál...");
				}
				
				try {
					serviceHost.Close(TimeSpan.FromSeconds(5));
					// If the host did not reach `Closed`, `Abort` tears it down without waiting.
					if (serviceHost.State != CommunicationState.Closed) {
						if (Logger.Log.IsDebugEnabled) {
							Logger.Log.Debug("...volám ABORT!");
						}
						serviceHost.Abort();
					}
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.Debug("Ukončení WCF hotovo.");
					}
				}
				catch (Exception e) {
					// The error is only logged, not rethrown, so the update host below is still
					// shut down.
					Logger.Log.Error("Došlo k chybě při ukončování služby WCF!", e);
				}
			}
			
			if (uSevenUpdateService != null) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.Debug("Ukončuji WCF USevenClientUpdate kanál...");
				}
				
				try {
					uSevenUpdateService.Close(TimeSpan.FromSeconds(5));
					if (uSevenUpdateService.State != CommunicationState.Closed) {
						if (Logger.Log.IsDebugEnabled) {
							Logger.Log.Debug("...volám ABORT!");
						}
						uSevenUpdateService.Abort();
					}
					if (Logger.Log.IsDebugEnabled) {
						Logger.Log.Debug("Ukončení WCF USevenClientUpdate hotovo.");
					}
				}
				catch (Exception e) {
					Logger.Log.Error("Došlo k chybě při ukončování služby WCF USevenClientUpdate !", e);
				}
			}
		}
	}
}
