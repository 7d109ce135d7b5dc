/*
 * Holds the GUI agent's process-wide state in one shared AgentGuiRuntime instance: its id, user,
 * scheduler, startup object and current connection state to the service. Setting ConnectionState
 * logs the change and raises ConnectedChanged, and IconViaConnected maps that state to one of
 * three icon resources. TryReconnect restarts the runtime by stopping and then starting the
 * startup object. IdentityWorker reads the current Windows user and logs the agent in and out
 * through ServiceProvider, turning failures into log entries and a false or null result instead of
 * exceptions.
 */
using System;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Client.Properties;
using System.Drawing;
using ZalleTor.App.Client.Service;
using System.Runtime.Remoting;
using ZalleTor.App.Client.Runtime.ServiceState;
using System.ServiceModel;

namespace ZalleTor.App.Client.Runtime
{
	public class AgentGuiRuntime
	{
		public delegate void ConnectedDelegate(object sender, ConnectionStateEnum state);

		public event ConnectedDelegate ConnectedChanged;

		/// <summary>
		/// Created eagerly when the type loads, so every caller shares this one instance until
		/// Dispose clears it.
		/// </summary>
		private static AgentGuiRuntime singleton = new AgentGuiRuntime();

		public static AgentGuiRuntime Instance
		{
			get{ return singleton; }
		}

		private AgentGuiStartup startup = new AgentGuiStartup();

		private Guid id;
		private UserInfo userInfo;
		private RuntimeScheduler scheduler;

		/// <summary>
		/// Forces the first assignment to ConnectionState to log and raise ConnectedChanged even
		/// when the value equals the field's initial value.
		/// </summary>
		private bool firstConnectionChange = true;

		private volatile ConnectionStateEnum connectionState;

		/// <summary>
		/// Guard that makes a TryReconnect call return at once while an earlier restart is still in
		/// progress.
		/// </summary>
		private bool reconnectRunning = false;

		private bool connectionChangeEventDisabled;

		private AgentGuiRuntime()
		{
		}

		/// <summary>
		/// Only drops the shared reference; afterwards Instance returns null and Id dereferences
		/// it, so nothing should use the runtime after this call.
		/// </summary>
		public static void Dispose()
		{
			singleton = null;
		}

		public static Guid Id
		{
			get { return singleton.id; }
			set { singleton.id = value; }
		}

		public UserInfo UserInfo
		{
			get { return userInfo; }
			set { userInfo = value; }
		}

		public RuntimeScheduler Scheduler
		{
			get { return scheduler; }
			set { scheduler = value; }
		}

		public AgentGuiStartup Startup
		{
			get { return startup; }
		}

		public ConnectionStateEnum ConnectionState
		{
			get	{ return connectionState;	}
			set
			{
				// Only a real change, or the very first set, goes further; repeating the current
				// value is otherwise ignored without logging or an event.
				if((value != connectionState) || firstConnectionChange)
				{
					if(Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("ConnectionState se změnilo, old = {0}, new = {1}", connectionState, value);
					}

					firstConnectionChange = false;

					// The field is written before the event so handlers reading ConnectionState
					// see the new value; with events disabled the state still changes, just
					// silently.
					connectionState = value;

					if(ConnectedChanged != null && !connectionChangeEventDisabled)
					{
						ConnectedChanged(this, connectionState);
					}
				}
			}
		}

		public static Icon IconViaConnected
		{
			get
			{
				// Three states map to icon resources; any other value throws, with the state's
				// name passed as the exception's parameter name.
				switch(AgentGuiRuntime.Instance.connectionState)
				{
					case ConnectionStateEnum.DisconnectedFromService:
						return Resources.agent2_stop;
					case ConnectionStateEnum.ServiceDisconnectedFromServer:
						return Resources.agent2_pauza;
					case ConnectionStateEnum.Connected:
						return Resources.agent2_play;
					default:
						throw new ArgumentOutOfRangeException(Instance.connectionState.ToString());
				}
			}
		}

		public void TryReconnect()
		{
			if(!reconnectRunning)
			{
				try
				{
					if(Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("TryReconnect() spuštěno, zastavuji runtime...");
					}
					reconnectRunning = true;
					// Stop runs outside the inner catch, so an exception from it reaches the
					// caller and skips Start, while the finally still clears the flag.
					startup.Stop(true);

					try
					{
						if(Logger.Log.IsDebugEnabled)
						{
							Logger.Log.DebugFormat("TryReconnect() spouštím runtime...");
						}
						// A failure while starting is only logged, and the runtime stays stopped
						// until the next call.
						startup.Start(true);
						if(Logger.Log.IsDebugEnabled)
						{
							Logger.Log.DebugFormat("TryReconnect() hotovo...");
						}
					}
					catch(Exception x)
					{
						Logger.Log.Error("Chyba při reconnectu", x);
					}
				}
				finally
				{
					reconnectRunning = false;
				}
			}
		}

		public bool ConnectionChangeEventDisabled
		{
			get { return connectionChangeEventDisabled; }
			set { connectionChangeEventDisabled = value; }
		}

		private static Version version;

		public static Version Version
		{
			get
			{
				// Read once from the executing assembly and cached for later calls.
				if(version == null)
				{
					version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				}
				return version;
			}
		}
	}

	class IdentityWorker
	{
		/// <summary>
		/// Returns null when there is no current Windows identity, its name is empty, or reading it
		/// throws; the error is logged, not rethrown.
		/// </summary>
		public static UserInfo GetUserInfo()
		{
			UserInfo userInfo = null;
			try
			{
				if(Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("GetUserInfo() spuštěno...");
				}
				System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
				if(windowsIdentity != null && !string.IsNullOrEmpty(windowsIdentity.Name))
				{
					userInfo = new UserInfo(windowsIdentity.Name);
				}

				if(Logger.Log.IsDebugEnabled)
				{
					Logger.Log.DebugFormat("GetUserInfo() hotovo, result = {0}", userInfo);
				}
			}
			catch(Exception exception)
			{
				Logger.Log.Error("Chyba při načítání informací o přihlášeném uživateli.", exception);
			}
			return userInfo;
		}

		public static bool LoginToService(UserInfo userInfo)
		{
			try
			{
				// Connection errors from remoting or WCF are logged as warnings, anything else as
				// an error, and every failure yields false.
				return ServiceProvider.LoginAgentGui(userInfo);
			}
			catch(RemotingException x)
			{
				Logger.Log.Warn("IdentityWorker.LoginToService() Chyba navázání spojení se sloužbou: " + x.Message);
				return false;
			}
			catch(CommunicationException x)
			{
				Logger.Log.Warn("IdentityWorker.LoginToService() Chyba navázání spojení se sloužbou: " + x.Message);
				return false;
			}
			catch(Exception exception)
			{
				Logger.Log.Error("Chyba při přihlašování ke službě:", exception);
				return false;
			}
		}

		/// <summary>
		/// The id is only written to the log; the logout call takes no arguments, and any exception
		/// is logged and swallowed.
		/// </summary>
		public static void LogoutFromService(Guid agentGuiId)
		{
			try
			{
				Logger.Log.Info("Odhlašuji GUI agenta od služby. ID agenta: " + agentGuiId.ToString());
				ServiceProvider.LogoutAgentGui();
				Logger.Log.Info("Odhlášeno.");
			}
			catch(Exception exception)
			{
				Logger.Log.Error("Chyba při odhlašování od služby:", exception);
			}
		}
	}
}
