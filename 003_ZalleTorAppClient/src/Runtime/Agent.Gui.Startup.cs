/*
 * Brings the agent's GUI client up and down against its background service. Start calls
 * connectToServer, which runs four steps in a fixed order: open a WCF or Remoting connection,
 * compare client and service versions, start the scheduler with a ping job, then log in. Each
 * success is recorded in a flag, so a later call skips steps already done and Stop undoes only
 * what was done. The version checks may show a dialog, request a restart and end the application,
 * and connectToServer reports that back as closing. Stop releases everything in reverse order,
 * then marks the runtime disconnected.
 */
using System;
using DevExpress.XtraEditors;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Base.Remoting;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Packages.Applications;
using ZalleTor.App.Client.Packages.Installations;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI;
using log4net;

namespace ZalleTor.App.Client.Runtime
{
    /// <summary>
    /// Inicializace aplikace agenta.
    /// </summary>
    public class AgentGuiStartup
    {
        #region Fields...

        /// <summary>
        /// Příznak inicializace konekce.
        /// </summary>
        private bool connectionInitialized = false;

        /// <summary>
        /// Příznak inicializace plánovače (scheduleru).
        /// </summary>
        private bool schedulerInitialized = false;

        /// <summary>
        /// Příznak přihlášení ke službě.
        /// </summary>
        private bool loggedIn = false;

        #endregion Fields...

        #region Start/Stop

        /// <summary>
        /// Metoda, která se zabývá inicializací aplikace, navázáním spojení se službou atp...
        /// </summary>
        /// <param name="isAutoReconnect">Zda se pokus o připojování provádí automaticky či na přání uživatele.</param>
        /// <returns>Výsledek operace (true - inicializace proběhla v pořádku, false - když se při inicializaci vyskytl nějaký problém).</returns>
        internal bool Start(bool isAutoReconnect)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("AgentGuiStartup.Start() spuštěno...");
                Logger.Log.DebugFormat("  isAutoReconnect = {0}", isAutoReconnect);
                Logger.Log.DebugFormat("  verze = {0}", AgentGuiRuntime.Version);
            }

            //# Připojení
            bool closing;
            // Flags set by earlier steps stay true when a later step fails, so the next Start
            // resumes at the failed step. For example, if the connection opens but login returns
            // false, connected is false; the next call skips the connection and the scheduler,
            // repeats the version check and retries login.
            bool connected = connectToServer(isAutoReconnect, out closing);

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("  connected = {0}, closing = {1}", connected, closing);
            }

            // closing outranks connected. When a version check has asked to end or restart the
            // application, Start returns false at once, even if connecting succeeded. It then
            // starts no client processes and leaves the connection state unchanged.
            if (closing)
            {
                return false;
            }

            //# Nastartování služeb klienta
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("  inicializace procesů...");
            }
            // These run on every Start that is not closing, whether or not the connection
            // succeeded. Stop calls the matching Uninit methods in the opposite order.
            ClientProcessStarter.Init();
            ApplicationLauncher.Init();

            //# Inicializace příznaků
            if (connected)
            {
                OnConnectedToService();
            }
            else
            {
                AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.DisconnectedFromService;
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("AgentGuiStartup.Start() hotovo, result = {0}.", connected);
            }

            // A false result covers both a failed connection and a closing application.
            return connected;
        }

        /// <summary>
        /// Aktualizace stavu připojení
        /// </summary>
        public static void OnConnectedToService()
        {
            // If the service answers the ping but does not report itself fully connected, the
            // state becomes ServiceDisconnectedFromServer instead of Connected. The package
            // refresh below runs in both cases.
            ServiceInfo info = ServiceProvider.Ping();

            if (info.IsFullyConnected)
            {
                AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.Connected;
            }
            else
            {
                AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.ServiceDisconnectedFromServer;
            }

            //# Spuštění objevování balíků
            PackageCache.Instance.TryRefresh(false);
        }

        /// <summary>
        /// Metoda, která se zabývá zastavením aplikace
        /// </summary>
        internal void Stop(bool excludeScheduler)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("AgentGuiStartup.Stop() spuštěno...");
                Logger.Log.DebugFormat("  excludeScheduler = {0}", excludeScheduler);
            }

            // These Uninit calls run unconditionally, including after a Start that returned early
            // on closing and never called Init.
            ApplicationLauncher.Uninit();
            ClientProcessStarter.Uninit();

            //# Scheduler
            if (schedulerInitialized && !excludeScheduler)
            {
                stopScheduler();
                schedulerInitialized = false;
            }

            //# odhlášení
            if (loggedIn)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("  odhlašuji od služby...");
                }
                logout();
                loggedIn = false;
            }

            //# close server
            if (connectionInitialized)
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("  zavírám remoting spojení...");
                }

                // The same WcfUsed switch that chose the transport in initServiceConnection picks
                // which one to close. The flag is reset in either branch, so the next Start opens
                // a fresh connection.
                if (WCFController.Instance.WcfUsed)
                {
                    //# Uzavření WCF spojení
                    WCFController.Instance.Dispose();
                    connectionInitialized = false;
                }
                else
                {
                    //# Uzavření remoting spojení
                    RemotingConnections.Instance.Close();
                    connectionInitialized = false;
                }
            }

            // This is set unconditionally at the end, whichever of the steps above actually ran.
            AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.DisconnectedFromService;

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("AgentGuiStartup.Stop() hotovo.");
            }
        }

        #endregion Start/Stop

        #region Init methods...

        /// <summary>
        /// Navazování spojení se službou.
        /// </summary>
        /// <param name="isAutoReconnect">Zda se pokus o připojování provádí automaticky či na přání uživatele.</param>
        /// <param name="closing">Příznak, zda není nutné ukončit aplikaci.</param>
        /// <returns>Výsledek činnosti (true - navázání spojení proběhlo v pořádku, false - naopak).</returns>
        private bool connectToServer(bool isAutoReconnect, out bool closing)
        {
            // Only checkVersion can set closing, so it stays false when the connection fails
            // before the version check.
            closing = false;

            //# Spojení
            if (!connectionInitialized)
            {
                connectionInitialized = initServiceConnection();
                if (!connectionInitialized)
                {
                    return false;
                }
            }

            //# kontrola verze
            if (!checkVersion(isAutoReconnect, out closing))
            {
                return false;
            }

            //# scheduler
            if (!schedulerInitialized)
            {
                schedulerInitialized = initScheduler();
                if (!schedulerInitialized)
                {
                    return false;
                }
            }

            //# přihlášení
            if (!loggedIn)
            {
                // login returns false when no user information is found or the service refuses the
                // login. The flag then stays false and the next attempt retries.
                loggedIn = login();
                if (!loggedIn)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// First compares the running GUI's version with the executable on disk, then with the
        /// version the service reports. Equal versions pass. On a mismatch during an automatic
        /// reconnect, the user is warned, a restart is requested and the application exits. On a
        /// user-requested connect, the user decides, with No as the default, whether to continue.
        /// Only Remoting and WCF communication exceptions become false; other exceptions propagate
        /// to the caller.
        /// </summary>
        private static bool checkVersion(bool isAutoReconnect, out bool closeApplication)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("checkVersion() spuštěno...");
                Logger.Log.DebugFormat("  isAutoReconnect = {0}", isAutoReconnect);
            }

            //# Detekce existence exe a případná výměna
            closeApplication = false;
            string warning = "Byla detekována nová verze jádra agenta!\r\nPro správnou činnost je potřeba mít spuštěnou správnou verzi agenta.\r\nNyní bude proveden restart agenta...";

            try
            {
                Version myVersion = AgentGuiRuntime.Version;
                // tryFixExeVersionError may set closeApplication and start the exit, yet
                // checkVersion still goes on to compare with the service. The return value alone
                // therefore does not show that a restart was requested; Start reads the closing
                // flag for that.
                tryFixExeVersionError(myVersion, warning, ref closeApplication);

                Version serviceVersion = ServiceProvider.GetVersion();

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.DebugFormat("checkVersion() spuštěno...");
                    Logger.Log.DebugFormat("  myVersion = {0}", myVersion);
                    Logger.Log.DebugFormat("  serviceVersion = {0}", serviceVersion);
                }

                if (0 == myVersion.CompareTo(serviceVersion))
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("checkVersion() v pořádku...");
                    }
                    return true;
                }
                else
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("checkVersion() detekovalo rozdíl...");
                    }

                    if (isAutoReconnect)
                    {
                        Dialogs.ShowWarning(warning);
                        closeApplication = true;
                        // DoRestart is set before exitApplication, so it is already in place when
                        // the application ends.
                        Program.DoRestart = true;
                        exitApplication();
                        return false;
                    }
                    else
                    {
                        // Declining closes the application without setting DoRestart, so only the
                        // automatic path requests a restart. Accepting falls through and returns
                        // true despite the mismatch.
                        if (!Dialogs.ShowWarningQuestionDefaultNo("Byla detekována nová verze jádra agenta!\r\nPro správnou činnosti je potřeba mít spuštěnou správnou verzi agenta.\r\nChcete klienta agenta přesto spustit?"))
                        {
                            closeApplication = true;
                            exitApplication();
                            return false;
                        }
                    }

                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("checkVersion() uživatel chce přesto pokračovat...");
                    }

                    return true;
                }
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                Logger.Log.Warn("checkVersion()  RemotingException při testu verze!", ex);
                return false;
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                Logger.Log.Warn("checkVersion()  CommunicationException při testu verze!", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the assembly version of App.Client.exe, resolved against the current working
        /// directory. When the file's version differs from the running one, it warns, requests a
        /// restart and exits. Any exception, such as a missing or unreadable file, is logged at
        /// debug level and swallowed, leaving closeApplication unchanged and letting the service
        /// check continue.
        /// </summary>
        private static void tryFixExeVersionError(Version runningGuiVersion, string warning, ref bool closeApplication)
        {
            if(Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("tryFixVersionError() - Test verze exe souboru GUI");

            try
            {
                string guiExe = System.IO.Path.GetFullPath("App.Client.exe");

                // Read from the file's bytes: Mono's LoadFile returns the image already loaded from that path.
                Version exeGuiVersion = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(guiExe)).GetName().Version;

                if(Logger.Log.IsDebugEnabled)
                    Logger.Log.Debug("   ActualGuiVersion = " + exeGuiVersion);

                if(exeGuiVersion != runningGuiVersion)
                {
                    if(Logger.Log.IsInfoEnabled)
                        Logger.Log.InfoFormat("Zjištěna instalace rozdílné verze GUI \"{0}\" vs \"{1}\", provedu restart GUI.", runningGuiVersion, exeGuiVersion);

                    Dialogs.ShowWarning(warning);

                    closeApplication = true;
                    Program.DoRestart = true;

                    exitApplication();
                }

                if(Logger.Log.IsDebugEnabled)
                    Logger.Log.Debug("tryFixVersionError() - Ukončuji pokus o opravu zastaralé verze GUI");
            }
            catch(Exception exc)
            {
                if(Logger.Log.IsDebugEnabled)
                    Logger.Log.Debug("tryFixVersionError() - Došlo k chybě při testu verze exe GUI:", exc);
            }
        }

        /// <summary>
        /// Ends the application on the tray form's thread: a reconnect runs on the scheduler thread, and
        /// Mono's Application.Exit ends only the message loop of the calling thread.
        /// </summary>
        private static void exitApplication()
        {
            AgentTrayForm form = Program.Form;
            if (form != null && form.InvokeRequired)
            {
                // BeginInvoke queues Exit onto the form's UI thread and returns without waiting,
                // so the calling method continues to its own return. Without a form, or when
                // already on the form's thread, Exit is called directly.
                form.BeginInvoke(new System.Windows.Forms.MethodInvoker(System.Windows.Forms.Application.Exit));
            }
            else
            {
                System.Windows.Forms.Application.Exit();
            }
        }

        #region Login/Logout

        /// <summary>
        /// Činnost zabývající se přihlášením klientské aplikace ke službě.
        /// </summary>
        /// <returns>Value indicating success of connection.</returns>
        private bool login()
        {
            bool result = true;

            //# registration of client
            AgentGuiRuntime.Id = Guid.NewGuid();

            UserInfo info = IdentityWorker.GetUserInfo();
            // Without user information, no login call is made and the runtime's UserInfo is left
            // as it was.
            if (null != info)
            {
                //# save user info which will identify user
                AgentGuiRuntime.Instance.UserInfo = info;
                result = IdentityWorker.LoginToService(info);
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Odhlášení klienta ze služby.
        /// </summary>
        private void logout()
        {
            Guid id = AgentGuiRuntime.Id;

            // The id stays Guid.Empty only if login never ran. In that case no logout call is
            // sent.
            if (id != Guid.Empty)
            {
                IdentityWorker.LogoutFromService(id);
            }
        }

        #endregion Login/Logout

        /// <summary>
        /// Inicializace scheduleru.
        /// </summary>
        /// <returns>Výsledek inicializace (true - scheduler byl v pořádku nastartován, false - naopak).</returns>
        private bool initScheduler()
        {
            bool result = true;

            try
            {
                Logger.Log.Info("Inicializuji scheduler...");
                // The ping job is registered before Start. The scheduler is stored in the runtime
                // only after Start succeeds, so a failure leaves the previous reference in place.
                // Any exception is passed to ExceptionHandler and makes the result false.
                RuntimeScheduler scheduler = new RuntimeScheduler(Constants.SCHEDULER_PERIOD);

                //# Test
                PingJob pingJob = new PingJob();
                scheduler.Register(pingJob);

                scheduler.Start();
                AgentGuiRuntime.Instance.Scheduler = scheduler;
                Logger.Log.Info("Inicializuji scheduleru hotova.");
            }
            catch (Exception ex)
            {
                ExceptionHandler.HandleException(ex, "Chyba při startování scheduleru.", Logger.Log);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zastavení scheduleru.
        /// </summary>
        private void stopScheduler()
        {
            try
            {
                Logger.Log.Info("Zastavuji scheduler.");
                if (AgentGuiRuntime.Instance.Scheduler != null)
                    AgentGuiRuntime.Instance.Scheduler.Dispose();

                Logger.Log.Info("Scheduler zastaven.");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování scheduleru.", ex);
            }
            finally
            {
                // The reference is cleared in finally, so it is dropped even when Dispose throws.
                AgentGuiRuntime.Instance.Scheduler = null;
            }
        }

        /// <summary>
        /// Metoda zabývající se konstruováním spojení.
        /// </summary>
        private static bool initServiceConnection()
        {
            bool result = true;

            try
            {
                Logger.Log.Info("Inicializuji spojení se službou.");

                if (WCFController.Instance.WcfUsed)
                {
                    Logger.Log.Info("  Komunikace přes WCF");
                    WCFController.Instance.ConnectToService();
                }
                else
                {
                    Logger.Log.Info("  Komunikace přes Remoting");

                    // create remoting channel, which connects to service
                    string serviceUrl = System.Configuration.ConfigurationManager.AppSettings["ServiceUrl"];

                    // The channel receives the whole setting as well as the part before its first
                    // semicolon. For example, "A;B" passes "A;B" and "A". If the key is missing,
                    // both arguments are null. Any exception from registering is caught below and
                    // turns the result false.
                    RemotingConnections.Instance.RegisterNewChannel("ClientToServer", serviceUrl, serviceUrl?.Split(';')[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba připojení ke službě!", ex);
                result = false;
            }

            return result;
        }

        #endregion Init methods...
    }
}
