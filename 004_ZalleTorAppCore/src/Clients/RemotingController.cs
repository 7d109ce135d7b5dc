/*
 * Sets up .NET Remoting for the service once per process. InitRemoting creates the single
 * instance, names the application, loads the remoting settings from the given configuration file
 * and registers two single-call service types. When that first setup throws, a worker thread
 * retries it every five seconds for a fixed number of attempts, reporting a heartbeat and the last
 * exception through ServiceInfoUtility. DisposeRemoting stops that thread if it still runs and
 * unregisters every registered channel. The static instance is the state these calls share.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using SysConfig=System.Configuration;

namespace ZalleTor.App.Core.Clients
{
    /// <summary>
    /// Třída pro start/stop remotingu.
    /// </summary>
    internal class RemotingController : IDisposable
    {
        /// <summary>
        /// Key under which the retry thread reports its last run and last exception to
        /// ServiceInfoUtility.
        /// </summary>
        private const string THREAD_NAME = "RemotingController";

        /// <summary>
        /// Reference na instanci třídy.
        /// </summary>
        private static RemotingController instance = null;

        /// <summary>
        /// Reference na pracovní vlákno, které se spouští, když se první nastavení remotingu nezdaří,
        /// a které se pokouší remoting nastavit opakovaně.
        /// </summary>
        private Thread workingThread;

        /// <summary>
        /// Konfigurace pro remoting.
        /// </summary>
        private SysConfig.Configuration configuration;

        /// <summary>
        /// Konstruktor s parametry.
        /// </summary>
        /// <param name="configuration">Konfigurace pro remoting.</param>
        private RemotingController(SysConfig.Configuration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Creates and initializes the instance only when none exists yet. DisposeRemoting does not
        /// clear the field, so a later call after disposal does nothing.
        /// </summary>
        internal static void InitRemoting(SysConfig.Configuration configuration)
        {
            if (instance == null)
            {
                instance = new RemotingController(configuration);
                instance.initRemoting();
            }
        }

        /// <summary>
        /// Zajistí zrušení instance remotingu.
        /// </summary>
        internal static void DisposeRemoting()
        {
            if (instance != null)
            {
                instance.Dispose();
            }
        }

        private void initRemoting()
        {
            Logger.Log.Debug("RemotingController.initRemoting() - START");

            try
            {
                // A failure to set the application name is only logged at debug level and does not
                // stop the configuration below.
                RemotingConfiguration.ApplicationName = "AgentService";
            }
            catch (Exception ex)
            {
                Logger.Log.Debug("   Incializace remotingu - Chyba nastavení ApplicationName:", ex);
            }

            bool remotingSucceeded;

            try
            {
                this.configureRemoting();
                remotingSucceeded = true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startu remotingu:", ex);
                remotingSucceeded = false;
            }

            // The retry thread is started only when the first configuration threw. On success no
            // worker thread exists and workingThread stays null, which Dispose checks.
            if (!remotingSucceeded)
            {
                Logger.Log.Debug("   Incializace se nezdařila remotingu - startuji vlákno pro opakovaný start remotingu");

                // V případě že service nastartuje před GUI server, tak GUI přijde později a 
                // instaluje si vlastní pravidla remotingu nově pro sebe a environment serveru
                // je tedy zrušen. Tohle je sice opravdu hodně paranoidní řešení, ale jinak se mi
                // to podařit vyřešit nedaří.
                try
                {
                    this.workingThread = new Thread(this.run);
                    this.workingThread.Start();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Chyba startu vlákna pro opakovanou inicializaci remotingu:", ex);
                }
            }

            Logger.Log.Debug("RemotingController.initRemoting() - END");
        }

        /// <summary>
        /// Provede vlastní nastavení remotingu.
        /// </summary>
        private void configureRemoting()
        {
            Logger.Log.Debug("RemotingController.configureRemoting() - START");
            Logger.Log.InfoFormat("  Inicializace Remoting komunikace");

            // Loads the remoting section from the file behind the passed configuration; the second
            // argument false does not ask for remoting security to be enforced.
            RemotingConfiguration.Configure(this.configuration.FilePath, false);

            if (Logger.Log.IsDebugEnabled)
	        {
		        Logger.Log.Debug("  Spouštím ruční konfiguraci služeb remotingu...");
	        }

            // Registers the server-activated types at fixed URIs in SingleCall mode, so each
            // remote call is served by a new object. A throw here counts as a failed setup, just
            // like a failed file load.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServiceFactory), "ServiceFactory.rem", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(USevenUpdate.ClientUpdateFactory), "U7ClientUpdateFactory.rem", WellKnownObjectMode.SingleCall);

            Logger.Log.Info("  Inicializace Remoting komunikace byla úspěšně dokončena");
            Logger.Log.Debug("RemotingController.configureRemoting() - END");
        }

        /// <summary>
        /// Spouští vlákno pro start remotingu po uspaní.
        /// </summary>
        private void run()
        {
            Logger.Log.Debug("Startuji vlákno pro opakovaný start remotingu.");

            try
            {
                // Each attempt first records a heartbeat and then sleeps 5 seconds, so the first
                // retry comes 5 seconds after the failed initial setup. The loop leaves via break
                // on the first success.
                int remotingResetAttempts = Constants.REMOTING_REGISTRATION_ATTEMPTS_COUNT;
                for (int attempt = 1; attempt <= remotingResetAttempts; attempt++)
                {
                    ServiceInfoUtility.RefreshThreadLastRun(THREAD_NAME);

                    Thread.Sleep(5000);                    

                    try
                    {
                        this.configureRemoting();

                        break;
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ServiceInfoUtility.SetThreadLastException(THREAD_NAME, ex);
                        Logger.Log.Error("Chyba při startu remotingu:", ex);

                        // After the last failed attempt only an error is logged; remoting stays
                        // unconfigured and the thread ends.
                        if (attempt >= remotingResetAttempts)
                        {
                            Logger.Log.Error("Vypršel počet pokusů o opakovaný start remotingu, remoting nebyl nastartován");
                        }
                    }                    
                }

                Logger.Log.Debug("Ukončuji vlákno pro opakovaný start remotingu");
            }
            catch (ThreadInterruptedException)
            {
                Logger.Log.Debug("Vlákno pro opakovaný start remotingu bylo předčasně ukončeno");
            }
            catch (ThreadAbortException)
            {
                Logger.Log.Debug("Vlákno pro opakovaný start remotingu bylo násilně ukončeno");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba běhu vlákna pro opakovaný start remotingu:", ex);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Zajistí zrušení instance remotingu.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Interrupt wakes the thread from Thread.Sleep with ThreadInterruptedException. If
                // the thread has not ended within 500 ms it is aborted. Errors here are swallowed
                // so the channel cleanup below still runs.
                if (this.workingThread != null && this.workingThread.ThreadState != ThreadState.Stopped)
                {
                    try
                    {
                        this.workingThread.Interrupt();
                        if (!this.workingThread.Join(500))
                        {
                            if (Logger.Log.IsDebugEnabled)
                            {
                                Logger.Log.Debug("Abortuji pracovní vlákno pro opakovaný start remotingu.");
                            }

                            this.workingThread.Abort();
                        }
                    }
                    catch
                    {
                        // no message
                    }
                }

                try
                {
                    Logger.Log.Debug("Čistím seznam zaregistrovaných kanálů remotingu");
                    // Unregisters all channels registered in the process, not only those from this
                    // configuration. Failures are logged as warnings.
                    foreach (IChannel channel in ChannelServices.RegisteredChannels)
                    {
                        ChannelServices.UnregisterChannel(channel);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.Warn("Chyba při odregistrování kanálů remotingu:", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba ukončení remotingu:", ex);
            }
        }

        #endregion
    }
}
