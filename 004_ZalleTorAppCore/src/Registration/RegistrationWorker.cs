using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using System.ServiceModel;

using log4net;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Base.Runtime;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Core.Update;

namespace ZalleTor.App.Core.Registration
{
	/// <summary>
	/// Handler of a registration completed event.
	/// </summary>
	/// <param name="sender">Event raising object.</param>
	/// <param name="e">Event argument.</param>
	public delegate void RegistraionHandler(object sender, RegistrationEventArgs e);

	/// <summary>
	/// Describes the agent registration worker.
	/// </summary>
	public class RegistrationWorker : IDisposable
	{

		#region Constants

		/// <summary>
		/// Name of a thread for register.
		/// </summary>
		private const String THREAD_NAME = "RegistrationWorker";

		/// <summary>
		/// Name od a registration element in a registration file.
		/// </summary>
		private const String REGISTRATION_ELEMENT = "registration";
		/// <summary>
		/// Name of the Registration ID element in a registration file.
		/// </summary>
		private const String REGISTRATIONID_ELEMENT = "registration_id";
		/// <summary>
		/// Name of the Registration Date element in a registration file.
		/// </summary>
		private const String REGISTRATIONDATE_ELEMENT = "registration_date";

		#endregion

		#region Variables

		/// <summary>
		/// object for locking registration start - to avoid call Start() method on a started/running thread
		/// </summary>
		private Object workingThreadStartLock = new Object();

		/// <summary>
		/// Object for locking registration.
		/// </summary>
		private Object registrationLock = new Object();
		/// <summary>
		/// Working thread of the worker.
		/// </summary>
		private Thread workingThread;
		/// <summary>
		/// Flag if the worker is disposing.
		/// </summary>
		private volatile Boolean isDisposing;
		/// <summary>
		/// Path to the file where registration ID is stored.
		/// </summary>
		private String registrationFilePath;
		/// <summary>
		/// The earliest time that any reconnecting activity could commence.
		/// </summary>
		private DateTime nextReconnectAttemptTime = DateTime.MinValue;
		/// <summary>
		/// Object for reconnect locking.
		/// </summary>
		private Object reconnectLock = new Object();

		/// <summary>
		/// Delay between registration attempt
		/// </summary>
		private readonly Int32 ATTEMPT_DELAY = ServiceRuntime.Configuration.Registration.AttemptDelay * 1000;

		#endregion

		#region Singleton creation

		/// <summary>
		/// Instance of the worker.
		/// </summary>
		private static RegistrationWorker instance;
		/// <summary>
		/// Object synchronizing multithreading creation and doing of the instance.
		/// </summary>
		private static Object singletonLock = new Object();

		/// <summary>
		/// Gets the instance of the registration worker.
		/// </summary>
		public static RegistrationWorker Instance { get { return instance; } }

		/// <summary>
		/// Initializes the registration worker instance.
		/// </summary>
		public static void Init()
		{
			lock (singletonLock)
			{
				if(instance == null)
				{
					if (Logger.Log.IsInfoEnabled)
						Logger.Log.Info("Inicializuji registrátor.");
					instance = new RegistrationWorker();
				}
			}
		}

		/// <summary>
		/// Uninitializes of the registration worker instance.
		/// </summary>
		public static void Uninit()
		{
			lock (singletonLock)
			{
				if(instance != null)
				{
					if (Logger.Log.IsInfoEnabled)
						Logger.Log.Info("Ukončuji registrátor.");
					// Dispose runs under the singleton lock, so Uninit can block for up to the 500
					// ms join plus the abort of the working thread.
					instance.Dispose();
					instance = null;
				}
			}
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Event informing about completed registration.
		/// </summary>
        private event RegistraionHandler registrationCompleted;
		/// <summary>
		/// Event informing about completed registration.
		/// </summary>
		public event RegistraionHandler RegistrationCompleted
		{
            add { registrationCompleted += value; }
            remove { registrationCompleted -= value; }
		}

		#endregion

		/// <summary>
		/// Default constructor.
		/// </summary>
		private RegistrationWorker()
		{
			// The registration file is created here, so constructing the worker throws
			// ArgumentException when its folder or file cannot be created, and Init then leaves
			// the instance null.
			this.prepareRegistrationFile(ServiceRuntime.Instance.ServiceDataStoragePath
				+ "registration.xml");
		}

		/// <summary>
		/// Starts the registration job.
		/// </summary>
		public void DoRegistration()
		{
                this.startRegistrationJob();
		}

        internal static void LogoutFromServer()
        {
            if(ServiceRuntime.IsRegistered)
            {
                try
                {
                    RegistrationProvider.GetInstance().Logout();
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Chyba při odhlašování ze serveru:", ex);
                }
                finally
                {
                    // The flag is cleared even when the logout call fails, so the next reconnect
                    // attempt always goes through a fresh ping or registration.
                    ServiceRuntime.IsRegistered = false;
                }
            }
        }

		/// <summary>
		/// Tries to reconnect established server communication.
		/// </summary>
		/// <param name="userAttempt">True if a call of this method is forced by user directly.</param>
		public Boolean TryReconnectToServer(Boolean userAttempt)
		{
			Boolean shouldAttempt;
			if (userAttempt)
				shouldAttempt = true;
			else
			{
				// Automatic attempts are skipped while the registration thread is running, because
				// that thread is already retrying on its own.
				if(this.workingThread == null || this.workingThread.ThreadState == ThreadState.Stopped)
				{
					lock(this.reconnectLock)
					{
						// Automatic attempts are throttled: after one starts, others are refused
						// until 60 seconds have passed.
						if (DateTime.UtcNow > this.nextReconnectAttemptTime)
							shouldAttempt = true;
						else
							shouldAttempt = false;
					}
				}
				else
					shouldAttempt = false;
			}

			// A user attempt skips the throttle, but it still sets the next allowed time, so it
			// also delays the next automatic attempt by 60 seconds.
			if(shouldAttempt)
			{
				lock (this.reconnectLock)
				{
					this.nextReconnectAttemptTime = DateTime.UtcNow.AddSeconds(60);
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Zahajuji pokus o spojení se serverem.");
					// A successful ping marks the agent both connected and registered, so no
					// registration is needed in that case.
					if (!pingServer())
					{
						// na serveru to nefungovalo, zkontroluje se jeste spojeni k siti
						if (!ServiceRuntime.IsConnected)
						{
							if (Logger.Log.IsWarnEnabled)
								Logger.Log.Warn("Není možné obnovit spojení se serverem, síťové spojení není aktivní.");
						}
						// "puk" s aktivnim spojenim
						else
						{
							// spojeni zdrojove i cilove OK, ale nemame registraci, zkusi se odeslat
							if (!ServiceRuntime.IsRegistered)
							{
								// One registration is tried inline first, and the background job
								// is started only if that attempt fails.
								if (this.workingThread == null || !this.workingThread.IsAlive)
								{
									if (!doRegistration())
										startRegistrationJob();                            
								}
								else
								{
									// A user attempt while the thread is running registers inline
									// as well; registrationLock serializes it with the thread, and
									// whichever runs second returns true at once.
									if (userAttempt)
										doRegistration();
								}
							}
						}
					}

					// The result reflects the shared flags after the attempt, not the ping result
					// alone, so a successful inline registration also returns true.
					if (ServiceRuntime.IsConnected && ServiceRuntime.IsRegistered)
						shouldAttempt = true;
					else
						shouldAttempt = false;
					if (Logger.Log.IsDebugEnabled)
						Logger.Log.Debug("Ukončuji pokus o spojení se serverem s výsledkem: " + shouldAttempt.ToString());
				}
			}
			else
			{
				if (ServiceRuntime.IsConnected && ServiceRuntime.IsRegistered)
					shouldAttempt = true;
				else
					shouldAttempt = false;
			}

			return shouldAttempt;
		}

		/// <summary>
		/// Performs registartion process.
		/// </summary>
		private Boolean doRegistration()
		{           
            // The lock and the IsRegistered check together make concurrent callers register at
            // most once; later callers return true at once.
            lock (registrationLock)
            {
                if (!ServiceRuntime.IsRegistered)
                {
                    // Registration is skipped, and counts as failed, when the version check does
                    // not pass, so the worker thread keeps retrying after each delay.
                    if (AbstractUpdater.Instance.CheckVersion())
                    {
                        var oldRegistrationId = ServiceRuntime.Instance.RegistrationId;
                        var request = prepareRegistrationRequest(oldRegistrationId);
                        request.AgentId = oldRegistrationId;
                        Guid serverRegistrationId;
                        Guid securityToken;
                        if (doServerRegistration(request, out serverRegistrationId,
                            out securityToken))
                        {
                            // The event is raised while registrationLock is held, so handlers must
                            // not start another registration from a thread that would wait on this
                            // lock.
                            this.onRegistrationCompleted(oldRegistrationId, serverRegistrationId, securityToken);
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return true;
			}	
		}

		/// <summary>
		/// Performs registration on the server.
		/// </summary>
		/// <param name="request">Registration request.</param>
		/// <param name="newRegistrationId">Registration ID returned by server.</param>
		/// <param name="securityToken">Security token returned by server.</param>
		/// <returns>True if registration was successful.</returns>
		private static Boolean doServerRegistration(RegistrationRequest request,
			out Guid newRegistrationId, out Guid securityToken)
		{
			try
			{
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("Volám serverovou registraci. Název stanice: \"{0}\".",
						request.ComputerInfo.Name);

				newRegistrationId = RegistrationProvider.GetInstance().Login(request, out securityToken);

				if (Logger.Log.IsDebugEnabled)
				{
					Logger.Log.Debug("Serverová registrace dokončena, vrácené registrační ID: "
						+ newRegistrationId.ToString());
				}

				return true;
			}
			catch (Exception ex)
			{
				// A socket failure, including one wrapped in an IOException, marks the link as
				// down; the other failures leave the connection flag unchanged.
				if (ex is SocketException 
					|| (ex is System.IO.IOException && ex.InnerException is SocketException))
				{
					ServiceRuntime.IsConnected = false;
					if (Logger.Log.IsDebugEnabled)
						Logger.Log.Debug("Chyba spojení se serverem během pokusu o registraci.");
				}
				else if (ex is System.Threading.ThreadInterruptedException 
					|| ex is System.Threading.ThreadAbortException)
					;
				else if (ex is EvidenceOfflineException || ex is NullReferenceException)
				{
					if (Logger.Log.IsDebugEnabled)
						Logger.Log.Debug("Server nebyl během pokusu o registraci připraven.");
				}
				else
				{
					if (Logger.Log.IsDebugEnabled)
						Logger.Log.Debug("Obecná chyba při registraci:", ex);
				}
				// Both out values are Guid.Empty on every failure path.
				securityToken = Guid.Empty;
				newRegistrationId = Guid.Empty;
				return false;
			}
		}

		/// <summary>
		/// Prepare registration request.
		/// </summary>		
		/// <returns>Prepared request</returns>
		private static RegistrationRequest prepareRegistrationRequest(Guid actualRegistrationId)
		{
			ComputerInfoUtility.IpVersionEnum ipVer;
			if (ServiceRuntime.Configuration.Registration != null)
			{
				// Only the exact lowercase "ipv6" selects IPv6; any other value, including an
				// unset one, falls back to IPv4.
				switch (ServiceRuntime.Configuration.Registration.IpVersion)
				{
					case "ipv6":
						ipVer = ComputerInfoUtility.IpVersionEnum.ipv6;
						break;
					case "ipv4":
					default:
						ipVer = ComputerInfoUtility.IpVersionEnum.ipv4;
						break;
				}
			}
			else
				ipVer = ComputerInfoUtility.IpVersionEnum.ipv4;
			var computerInfo = ComputerInfoUtility.GetComputerInfo(ipVer);
			if (Logger.Log.IsDebugEnabled)
			{
				Logger.Log.Debug("Připraveny registrační údaje o stanici: ");
				Logger.Log.Debug("\tNázev:\t" + computerInfo.Name);
				Logger.Log.Debug("\tMAC adresy:\t" + String.Join(", ", computerInfo.Addresses.ToArray()));
				Logger.Log.Debug("\tIP adreasy:\t" + computerInfo.IpAddress);
			}

			var request = new RegistrationRequest(computerInfo);
			request.AgentId = actualRegistrationId;

			return request;
		}

		/// <summary>
		/// Raises event informing about successful registration.
		/// </summary>
		/// <param name="oldRegistrationId">Current registration ID.</param>
		/// <param name="serverRegistrationId">Registration ID returned by server.</param>
		/// <param name="securityToken">Security token returned by server.</param>
		private void onRegistrationCompleted(Guid oldRegistrationId, Guid serverRegistrationId,
			Guid securityToken)
		{
			if (this.registrationCompleted != null)
			{
				var eventArgs = new RegistrationEventArgs(oldRegistrationId, serverRegistrationId, securityToken);
				this.registrationCompleted(this, eventArgs);
			}
		}

		/// <summary>
		/// Pings the server.
		/// </summary>
		/// <returns>True if ping was successful.</returns>
		private static Boolean pingServer()
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Zahajuji ping serveru.");

			Boolean result;
			try
			{
				RegistrationProvider.GetInstance().Ping();
				ServiceRuntime.IsConnected = true;
				// A successful ping is taken as proof of a valid session, so IsRegistered is set
				// here without calling the server registration.
				ServiceRuntime.IsRegistered = true;
				result = true;
			}
			catch (SocketException)
			{
				ServiceRuntime.IsConnected = false;
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Chyba spojení při pokusu o ping serveru.");
				result = false;
			}
			catch (System.IO.IOException ex)
			{
                if (ex.InnerException is SocketException)
                {
                    ServiceRuntime.IsConnected = false;
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Chyba spojení při pokusu o ping serveru.");
                    result = false;
                }
                else
                {
                    ServiceRuntime.IsConnected = true;
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Obecná chyba při pokusu o ping serveru: \"{0}\".", ex);
                    result = false;
                }
				
			}
			catch (AuthenticationException)
			{
				ServiceRuntime.IsConnected = false;

				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Chyba spojení při pokusu o ping serveru.");
				result = false;
			}
			catch (System.Runtime.Remoting.RemotingException)
			{
				ServiceRuntime.IsConnected = false;

				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Chyba spojení při pokusu o ping serveru.");
				result = false;
			}
			catch (UnknownSecurityTokenException)
			{
				// The server answered but rejected the session token, so the link counts as up and
				// only the registration is dropped.
				ServiceRuntime.IsConnected = true;
				ServiceRuntime.IsRegistered = false;
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Chyba při pokusu o ping serveru - vypršela session.");
				result = false;
			}
			catch (Exception ex)
			{
				// Any other error still counts as a live network link, so TryReconnectToServer
				// goes on to attempt registration instead of reporting no network.
				ServiceRuntime.IsConnected = true;
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Obecná chyba při pokusu o ping serveru: \"{0}\".", ex);
				result = false;
			}

			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Ukončuji ping serveru s výsledkem: " + result.ToString());
			return result;
		}

        /// <summary>
        /// Starts worker thread and registration process
        /// </summary>
        private void startRegistrationJob()
		{            
            lock (workingThreadStartLock)
            {
                // A Thread object cannot be started twice, so a new one is created once the
                // previous thread has stopped.
                if (this.workingThread == null || workingThread.ThreadState == ThreadState.Stopped)
                {
                    ThreadStart entryPoint = new ThreadStart(run);
                    this.workingThread = new Thread(entryPoint);
                }

                // The start is guarded because calling Start on a running thread throws; the start
                // lock keeps two callers from both seeing Unstarted.
                if(this.workingThread.ThreadState == ThreadState.Unstarted) // test if is not started not now
                    this.workingThread.Start();
            }
        }
		
		/// <summary>
		/// Runs the internal worker job.
		/// </summary>
		private void run()
		{
			try
			{
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.Debug("Startuji pracovní vlákno registrátoru.");

				while (!isDisposing)
				{
					
					ServiceInfoUtility.RefreshThreadLastRun(THREAD_NAME);

					try
					{
                        // After a successful registration this loop ends; a later
                        // startRegistrationJob makes a new thread that retries again.
                        if (doRegistration())
							break;
						else
							Thread.Sleep(ATTEMPT_DELAY);
					}
					catch (ThreadInterruptedException)
					{
						;
					}
					catch (ThreadAbortException)
					{
						throw;
					}
					catch (Exception ex)
					{
						ServiceInfoUtility.SetThreadLastException(THREAD_NAME, ex);
						ExceptionHandler.HandleUnhandledException(ex,
							"Chyba během pokusu o registraci:");
						Thread.Sleep(ATTEMPT_DELAY);
					}
				}
				if (Logger.Log.IsDebugEnabled)
				{
                    Logger.Log.Debug("Ukončuji pracovní vlákno registrátoru.");
				}
			}
			catch (ThreadAbortException)
			{
				;
			}
		}

		/// <summary>
		/// Prepares the registration file for agent.
		/// </summary>
		/// <param name="filePath">Path to the file.</param>
		private void prepareRegistrationFile(String filePath)
		{
			try
			{
				if (Logger.Log.IsDebugEnabled)
					Logger.Log.DebugFormat("Inicializuji soubor \"{0}\" pro ukládání registrace agenta.",
						filePath);

				// Relative paths are resolved against the current directory of the process.
				filePath = Path.GetFullPath(filePath);
				var dirPath = Path.GetDirectoryName(filePath);
				if (!Directory.Exists(dirPath))
				{
					try
					{
						Directory.CreateDirectory(dirPath);
					}
					catch (Exception ex)
					{
						throw new ArgumentException(
							String.Format("Složku \"{0}\" pro ukládání registrace agenta není možné vytvořit.",
								dirPath), "dirPath", ex);
					}
				}

				if (!File.Exists(filePath))
				{
					try
					{
						var file = File.Create(filePath);
						file.Close();
					}
					catch (Exception ex)
					{
						throw new ArgumentException(
							String.Format("Soubor \"{0}\" pro ukládání registrace agenta není možné vytvořit.",
								filePath), "filePath", ex);
					}
				}

				// The path is stored only when the file exists or was created, so on failure it
				// stays unset.
				this.registrationFilePath = filePath;
			}
			catch (Exception ex)
			{
				if (ex is ArgumentException)
					throw;
				else
					throw new ArgumentException(
						String.Format("Chyba při inicializaci soubrou \"{0}\" pro ukládání registrace agenta.",
							filePath), "filePath", ex);
			}
		}

		/// <summary>
		/// Loads the agent's registration ID.
		/// </summary>
		/// <returns>Registration ID of the agent. Returns empty ID if load of the ID failed.</returns>
		public Guid LoadAgentRegistrationId()
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Načítám registrační ID agenta.");

			Guid registrationId;
			var document = new System.Xml.XmlDocument();
			try
			{
				document.Load(this.registrationFilePath);
				// A missing or empty file, a missing node or a malformed GUID all make this throw,
				// and the catch returns Guid.Empty.
				registrationId = new Guid(document.SelectSingleNode(
					String.Format("{0}/{1}", REGISTRATION_ELEMENT, REGISTRATIONID_ELEMENT)).InnerText);
			}
			catch 
			{
				if (Logger.Log.IsWarnEnabled)
					Logger.Log.Warn("Nepovedlo se načíst registrační ID agenta. Nastavuji prázdné registrační ID.");
				registrationId = Guid.Empty;
			}

			if (Logger.Log.IsInfoEnabled)
				Logger.Log.Info("Registrační ID agenta: " + registrationId.ToString());

			return registrationId;
		}

		/// <summary>
		/// Saves the agent's registration ID.
		/// </summary>
		/// <param name="agentServiceId">Registration ID to save.</param>
		public void SaveAgentRegistrationId(Guid agentServiceId)
		{
			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Ukládám registrační ID agenta.");

			try
			{
				// The whole file is rewritten with the current local time, and a failed save is
				// only logged and is not reported to the caller.
				var document = prepareRegistrationXmlDocument(agentServiceId, DateTime.Now);
				document.Save(this.registrationFilePath);
			}
			catch (Exception ex)
			{
                if (Logger.Log.IsWarnEnabled)
                    Logger.Log.Warn("Chyba při ukládání registračního ID agenta:", ex);
			}

			if (Logger.Log.IsDebugEnabled)
				Logger.Log.Debug("Registrační ID agenta uloženo.");
		}

		/// <summary>
		/// Creates and prepares document with registration ID.
		/// </summary>
		/// <param name="registrationId">Registration ID to save.</param>
		/// <param name="registrationDate">Registration date to save.</param>
		/// <returns>Prepared registration document.</returns>
		private static System.Xml.XmlDocument prepareRegistrationXmlDocument(Guid registrationId, DateTime registrationDate)
		{
			var document = new System.Xml.XmlDocument();

			var declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
			var rootNode = document.CreateNode(System.Xml.XmlNodeType.Element, REGISTRATION_ELEMENT, null);
			var regIdNode = document.CreateElement(REGISTRATIONID_ELEMENT);
			var regDateNode = document.CreateElement(REGISTRATIONDATE_ELEMENT);
			regIdNode.InnerText = registrationId.ToString();
			// The date is written in the current culture's format.
			regDateNode.InnerText = registrationDate.ToString();
			rootNode.AppendChild(document.CreateComment("Registrační ID agenta"));
			rootNode.AppendChild(regIdNode);
			rootNode.AppendChild(document.CreateComment("Datum a čas uložení registrace agenta"));
			rootNode.AppendChild(regDateNode);

			document.AppendChild(declaration);
			document.AppendChild(rootNode);

			return document;
		}

		#region IDisposable Member

		/// <summary>
		/// Releases the used resources.
		/// </summary>
		public void Dispose()
		{
			// The flag is set before the interrupt so that the loop exits instead of retrying.
			this.isDisposing = true;

			if (this.registrationCompleted != null)
			{
                // All subscribers are detached, so a registration completing during shutdown
                // raises no event.
                this.registrationCompleted = null;
			}

			if (this.workingThread != null)
			{
				try
				{
					this.workingThread.Interrupt();
					// The thread gets 500 ms to finish after the interrupt before it is aborted.
					if (!this.workingThread.Join(500))
					{
						if (Logger.Log.IsDebugEnabled)
							Logger.Log.Debug("Abortuji pracovní vlákno registrátoru.");
						this.workingThread.Abort();
					}
				}
				catch {}
				finally
				{
					this.workingThread = null;
				}
			}
		}

		#endregion

	}

}
