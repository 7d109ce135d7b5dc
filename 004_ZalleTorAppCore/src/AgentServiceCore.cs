/*
 * Starts and stops the agent service. Start runs a fixed chain of steps, and each step is a
 * private helper that logs its own failure and returns false; the chain stops at the first false.
 * The helpers store what they create in the ServiceRuntime singleton: the scheduler, registrator,
 * package installer, application launcher and requirement handler. Stop reads those slots back,
 * disposes each part and clears its slot. Before anything else, Start deletes files that an update
 * marked for removal. Once the runtime exists, Start may hand control to a pending agent installer
 * and end the process. Registration results arrive through an event handler that writes the
 * server-issued ID and token into the runtime.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ZalleTor.App.Base;
using ZalleTor.App.Base.Remoting;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Base.Utility;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.IAudit;
using ZalleTor.App.Core.Packages;
using ZalleTor.App.Core.Packages.Applications;
using ZalleTor.App.Core.Packages.Installations;
using ZalleTor.App.Core.Packages.Query;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.Core.Packages.Timing;
using ZalleTor.App.Core.Registration;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.Core.Update;

namespace ZalleTor.App.Core
{
    /// <summary>
    /// Jádro služby agenta
    /// </summary>
    internal class AgentServiceCore
    {
        #region METHODS

        /// <summary>
        /// Spustí jádro služby agenta.
        /// </summary>
        /// <returns>Výsledek spuštění jádra.</returns>
        internal Boolean Start()
        {
            // Both paths are relative to the process's current directory, not to the executable's
            // directory. The cleanup cannot stop the start, because checkDeleteOldFiles catches
            // and logs all of its own errors.
            checkDeleteOldFiles(".");
            checkDeleteOldFiles(@"..\AppClient\");

            Logger.Log.Info("Startuji jádro služby agenta správce aplikací.");

            // Steps run in a fixed order and the first failure stops the start: the runtime must
            // exist before the scheduler, and the scheduler before the client cache job is
            // registered in it. The GUI connection opens last, once a GUI login finds all it uses.
            if (!openServerConnection())
            {
                // Returning false leaves the parts started by earlier steps in place, because
                // nothing in Start undoes them.
                return false;
            }

            // Every later step dereferences ServiceRuntime.Instance. startRequirementHandler also
            // reads the local configuration that ServiceRuntime.Init loads, so this step must run
            // before them.
            if (!initRuntime())
            {
                return false;
            }

            // An agent update interrupted by the last stop is finished before the core goes on.
            tryFixUpdate();

            if (!startScheduler())
            {
                return false;
            }

            if (!startRegistrator())
            {
                return false;
            }

            if (!startClientCacheRefresher())
            {
                return false;
            }

            if (!startPackageInstaller())
            {
                return false;
            }

            if (!startApplicationLauncher())
            {
                return false;
            }

            if (!startRequirementHandler())
            {
                return false;
            }

            if (!initGuiConnection())
            {
                return false;
            }

            Logger.Log.Info("Jádro služby agenta bylo nastartováno.");

            // OK
            return true;
        }

        /// <summary>
        /// Looks for a pending agent update in Updater.UPDATE_DIRECTORY. If the installer's check
        /// run reports one, the method starts the installer and terminates this process; otherwise
        /// it returns and Start continues. Thread interrupt and abort exceptions end the check
        /// silently, and any other exception is only logged. So in every case except the exit, the
        /// start goes on.
        /// </summary>
        private void tryFixUpdate()
        {
            if (Logger.Log.IsInfoEnabled)
                Logger.Log.InfoFormat("Spouštím aktualizaci pro kontrolu špatné instalace agenta...");

            string directory = Updater.UPDATE_DIRECTORY;
            // With no update directory there is nothing to check, and only a debug message is
            // written.
            if (Directory.Exists(directory))
            {
                try
                {
                    // The command is quoted so that a path with spaces stays one token, and the
                    // check run appends /check to it. For example, an INSTALL_COMMAND of X gives
                    // "X" for the install and "X" /check for the check.
                    string cmdLine = string.Format("\"{0}\"", Updater.INSTALL_COMMAND);
                    string cmdCheckLine = cmdLine + " /check";

                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.DebugFormat("  příkaz: \"{0}\".", cmdLine);
                        Logger.Log.DebugFormat("  příkaz check: \"{0}\".", cmdCheckLine);
                    }


                    // Runs the check in the update directory and blocks until it exits.
                    // Int32.MaxValue milliseconds is about 24.8 days, so in practice the wait is
                    // unbounded. The install run below uses the same four flags.
                    Process install = ProcessUtility.StartProcess(cmdCheckLine, directory, false, false, true, false);
                    install.WaitForExit(Int32.MaxValue);
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("  exit code testu = {0}", install.ExitCode);
                    // Only exit code 5000 from the check run leads to the install. Any other exit
                    // code lets the start continue with the current installation.
                    if (install.ExitCode == 5000)
                    {
                        // uzavřu sám sebe
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.DebugFormat("  příkaz: \"{0}\".", cmdLine);
                        }
                        // The installer is started without /check and is not waited for.
                        // Environment.Exit(0) then ends the whole service process, so none of the
                        // later Start steps run.
                        ProcessUtility.StartProcess(cmdLine, directory, false, false, true, false);
                        Logger.Log.InfoFormat("Vypínám kvůli současně prováděné aktualizaci agenta...");
                        Environment.Exit(0);
                    }
                    else
                    {
                        Logger.Log.InfoFormat("Agent nemá staženou novější verzi, pokračuji ve startu jádra...");
                    }
                }
                catch (ThreadInterruptedException)
                {
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure of the check or of starting the installer is only logged,
                    // and Start goes on.
                    Logger.Log.Error("Chyba provedení aktualizace při startu...", ex);
                }
            }
            else
            {
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.DebugFormat("Aktualizace neproběhla, neexistuje adresář {0}", directory);
            }
        }

        /// <summary>
        /// Ukončí jádro služby agenta.
        /// </summary>
        internal void Stop()
        {
            Logger.Log.Info("Ukončuji jádro služby agenta.");

            // There is no runtime when Start failed at or before initRuntime, or when Stop already
            // ran (uninitRuntime clears the instance). In that case the component slots cannot be
            // read, so only the server and GUI connections are closed.
            if (ServiceRuntime.Instance != null)
            {
                // Each stop helper catches and logs its own exception and clears its runtime slot
                // in a finally block, so one failing component does not keep the others from
                // stopping.
                stopScheduler();
                stopRequirementHandler();
                stopPackageInstaller();
                stopApplicationLauncher();
                stopRegistrator();
                // Still registered: the server is told, before its connection closes.
                RegistrationWorker.LogoutFromServer();
                // The runtime is dropped only after the components in its slots are stopped,
                // because every stop helper dereferences ServiceRuntime.Instance.
                uninitRuntime();
            }

            // The server channel is opened before the runtime exists in Start, so it is closed
            // outside the runtime check.
            closeServerConnection();
            disposeGuiConnection();

            Logger.Log.Info("Jádro služby agenta bylo ukončeno.");
        }

        /// <summary>
        /// Inicializuje běhové prostředí služby.
        /// </summary>
        private Boolean initRuntime()
        {
            Boolean result = true;

            try
            {
                // inicializuji runtime
                Logger.Log.Info("Inicializuji běhové prostředí služby.");
                // ServiceRuntime.Init creates the singleton only when none exists. A repeated call
                // leaves the existing instance unchanged and this step still reports success.
                ServiceRuntime.Init();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startování běhového prostředí služby.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Vyčistí běhové prostředí služby.
        /// </summary>
        private void uninitRuntime()
        {
            try
            {
                if (ServiceRuntime.Instance != null)
                {
                    Logger.Log.Info("Čistím běhové prostředí služby.");
                    // Uninit also sets the instance to null, which makes a repeated Stop skip the
                    // component teardown.
                    ServiceRuntime.Uninit();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při čištění běhového prostředí služby.", ex);
            }
        }

        /// <summary>
        /// Startuje scheduler.
        /// </summary>
        /// <returns>True, pokud se scheduler úspěšně startoval.</returns>
        private Boolean startScheduler()
        {
            Boolean result = true;

            try
            {
                // scheduler
                Logger.Log.Info("Inicializuji scheduler.");
                // Constants.SCHEDULER_PERIOD is 5, documented there as seconds.
                RuntimeScheduler scheduler = new RuntimeScheduler(Constants.SCHEDULER_PERIOD);
                // The IAudit job goes into the scheduler before the scheduler is started.
                // initIAuditJob also stores the job in the runtime.
                initIAuditJob(scheduler);

                // The scheduler is put into the runtime only after Start returns. If the
                // constructor, the job registration or Start throws, the Scheduler slot stays
                // null, which stopScheduler tolerates.
                scheduler.Start();

                // přidání do runtimu
                ServiceRuntime.Instance.Scheduler = scheduler;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startování scheduleru.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zastavuje scheduler.
        /// </summary>
        private void stopScheduler()
        {
            try
            {
                if (ServiceRuntime.Instance.Scheduler != null)
                {
                    Logger.Log.Info("Zastavuji scheduler.");
                    ServiceRuntime.Instance.Scheduler.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování scheduleru.", ex);
            }
            finally
            {
                // The slot is cleared in finally, so the runtime never keeps a scheduler whose
                // Dispose threw.
                ServiceRuntime.Instance.Scheduler = null;
            }
        }

        /// <summary>
        /// Creates the IAudit job, keeps it in the runtime's IAuditJob slot and registers it with
        /// the given scheduler. It runs before that scheduler is started or stored in the runtime.
        /// </summary>
        private void initIAuditJob(RuntimeScheduler scheduler)
        {
            ServiceRuntime.Instance.IAuditJob = new IAuditJob();
            scheduler.Register(ServiceRuntime.Instance.IAuditJob);
        }

        /// <summary>
        /// Startuje job pro čištění seznamu GUI agentů.
        /// </summary>
        /// <returns>True, pokud se job úspěšně startoval.</returns>
        private Boolean startClientCacheRefresher()
        {
            Boolean result = true;

            try
            {
                Logger.Log.Info("Inicializuji job pro čištění seznamu GUI agentů.");
                // The job is given ClientCache.Instance and
                // Constants.CLIENT_SESSION_TIMEOUT_CHECK_PERIOD, which is 60 and documented as
                // seconds.
                ClientCacheRefreshJob job = new ClientCacheRefreshJob(
                    ClientCache.Instance, Constants.CLIENT_SESSION_TIMEOUT_CHECK_PERIOD
                );

                // Without a scheduler the step fails without logging anything, and the job is
                // discarded unregistered.
                if (ServiceRuntime.Instance.Scheduler != null)
                {
                    ServiceRuntime.Instance.Scheduler.Register(job);
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při inicializaci jobu pro čištění seznamu GUI agentů.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Startuje registraci.
        /// </summary>
        /// <returns>True, pokud se registrace úspěšně startovala.</returns>
        private Boolean startRegistrator()
        {
            Boolean result = true;

            try
            {
                // registrator
                Logger.Log.Info("Zahajuji registraci agenta k serveru.");

                // Updater.Init runs before the registration worker is initialized.
                Updater.Init();

                RegistrationWorker.Init();
                // vytvořím a nastartuji & inicializuji registrátor - odregistraci pokrývá close aplikace odregistrator 

                ServiceRuntime.Instance.Registrator = RegistrationWorker.Instance;

                // The handler is attached before DoRegistration is called, so a completion raised
                // during that call still reaches it.
                ServiceRuntime.Instance.Registrator.RegistrationCompleted += registrator_RegistrationCompleted;

                // Any ID saved by an earlier run goes into the runtime first, so RegistrationId
                // holds a value even before the server answers.
                ServiceRuntime.Instance.RegistrationId = ServiceRuntime.Instance.Registrator.LoadAgentRegistrationId();

                // nastartování registrace
                ServiceRuntime.Instance.Registrator.DoRegistration();
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při registrování agenta k serveru.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zpracování události dokončení registrace.
        /// </summary>
        private void registrator_RegistrationCompleted(Object sender, RegistrationEventArgs e)
        {
            if (Logger.Log.IsInfoEnabled)
                Logger.Log.Info("Registrace úspěšně dokončena, registrační ID agenta: " + e.ServerRegistrationId);

            try
            {
                // id se změnilo
                if (e.RegistrationChanged)
                {
                    // The file is written only when the event reports a changed ID. For example,
                    // when the server returns a different ID than the old one, the new ID is
                    // saved; a registration that returns the same ID writes nothing.
                    ServiceRuntime.Instance.Registrator.SaveAgentRegistrationId(e.ServerRegistrationId);
                }

                // The runtime ID is updated even when it has not changed. The two flags are set
                // last, so they become true only after the ID and token are in place.
                ServiceRuntime.Instance.RegistrationId = e.ServerRegistrationId;
                ServiceRuntime.Instance.SecurityToken = e.SecurityToken;
                ServiceRuntime.IsConnected = true;
                ServiceRuntime.IsRegistered = true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při dokončení registrace agenta:", ex);
                // A failure, for example while saving the ID, sets IsRegistered to false.
                // IsConnected keeps whatever value it had, and runtime fields assigned before the
                // exception stay assigned.
                ServiceRuntime.IsRegistered = false;
            }
        }

        /// <summary>
        /// Zastavuje registrátor.
        /// </summary>
        private void stopRegistrator()
        {
            try
            {
                if (ServiceRuntime.Instance.Registrator != null)
                {
                    Logger.Log.Info("Zastavuji registrátor.");
                    ServiceRuntime.Instance.Registrator.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování registrátoru.", ex);
            }
            finally
            {
                ServiceRuntime.Instance.Registrator = null;
            }
        }

        /// <summary>
        /// Inicializuje instalátor verzí balíčků.
        /// </summary>
        private Boolean startPackageInstaller()
        {
            Boolean result = true;

            try
            {
                Logger.Log.Info("Inicializuji instalátor balíčků.");
                // ClientProcessSupplier is initialized before the installer, and
                // stopPackageInstaller uninitializes the two in reverse order.
                ClientProcessSupplier.Init();
                ServicePackageInstaller.Init();
                ServiceRuntime.Instance.PackageInstaller = ServicePackageInstaller.Instance;

            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startování instalátoru balíčků.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zastavuje instalátor verzí balíčků.
        /// </summary>
        private void stopPackageInstaller()
        {
            try
            {
                // The runtime slot only decides whether teardown runs. The Uninit calls act on the
                // static singletons, not on the stored reference.
                if (ServiceRuntime.Instance.PackageInstaller != null)
                {
                    Logger.Log.Info("Zastavuji instalátor balíčků.");

                    ServicePackageInstaller.Uninit();
                    ClientProcessSupplier.Uninit();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování instalátoru balíčků.", ex);
            }
            finally
            {
                ServiceRuntime.Instance.PackageInstaller = null;
            }
        }

        /// <summary>
        /// Inicializuje spouštěč aplikací.
        /// </summary>
        private Boolean startApplicationLauncher()
        {
            Boolean result = true;

            try
            {
                Logger.Log.Info("Inicializuji spouštěč aplikací.");
                // The launcher is a singleton whose Instance is copied into the runtime. That slot
                // is what stopApplicationLauncher checks before calling Uninit.
                ApplicationLauncher.Init();
                ServiceRuntime.Instance.ApplicationLauncher = ApplicationLauncher.Instance;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startování spouštěče aplikací.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zastavuje spouštěč aplikací.
        /// </summary>
        private void stopApplicationLauncher()
        {
            try
            {
                if (ServiceRuntime.Instance.ApplicationLauncher != null)
                {
                    Logger.Log.Info("Zastavuji spouštěč aplikací.");

                    ApplicationLauncher.Uninit();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování spouštěče aplikací.", ex);
            }
            finally
            {
                ServiceRuntime.Instance.ApplicationLauncher = null;
            }
        }

        /// <summary>
        /// Startuje zpracovávač požadavků.
        /// </summary>
        private Boolean startRequirementHandler()
        {
            Boolean result = true;

            try
            {
                Logger.Log.Info("Inicializuji zpracovávač požadavků.");

                // The full and differential query periods come from the PackageQuery section of
                // the local configuration loaded by ServiceRuntime.Init. PackageResponseWoker is
                // passed as a type, not as an instance.
                RequirementHandler handler = new RequirementHandler(
                    ServiceRuntime.LocalConfiguration.PackageQuery.FullQueryPeriod,
                    ServiceRuntime.LocalConfiguration.PackageQuery.DifferentialQueryPeriod,
                    typeof(PackageResponseWoker)
                );

                // nastartuji handler, ale zatím neprobíhá registrace
                handler.Start();

                // přidání do runtimu
                ServiceRuntime.Instance.RequirementHandler = handler;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při startování zpracovávače požadavků.", ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zastavuje zpracovávač požadavků.
        /// </summary>
        private void stopRequirementHandler()
        {
            try
            {
                if (ServiceRuntime.Instance.RequirementHandler != null)
                {
                    Logger.Log.Info("Zastavuji správce balíčků.");
                    ServiceRuntime.Instance.RequirementHandler.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování správce balíčků.", ex);
            }
            finally
            {
                ServiceRuntime.Instance.RequirementHandler = null;
            }
        }

        /// <summary>
        /// Otevře spojení se serverem.
        /// </summary>
        private Boolean openServerConnection()
        {
            Boolean result = true;

            try
            {
                Logger.Log.Info("Inicializuji spojení se serverem.");
                // A missing ServerUrl setting yields null, which is logged and passed on to the
                // channel registration. Only the address before the first ';' is logged, not the
                // options with the credentials.
                String serverUrl = ConfigurationManager.AppSettings[Constants.CONFIG_SERVER_URL];
                String serverAddress = serverUrl?.Split(';')[0];
                Logger.Log.InfoFormat("  Adresa serveru: \"{0}\"", serverAddress);

                // The channel is registered under the name ClientToServer with both the full
                // setting and the bare address. An exception here fails Start before the runtime
                // is created.
                RemotingConnections.Instance.RegisterNewChannel(
                    "ClientToServer", serverUrl, serverAddress
                );
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba připojení k serveru!", ex);

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Zavře spojení se serverem.
        /// </summary>
        private void closeServerConnection()
        {
            try
            {
                // Failures are only warned about, so Stop still goes on to dispose the GUI
                // connection.
                RemotingConnections.Instance.Close();
            }
            catch (Exception ex)
            {
                if (Logger.Log.IsWarnEnabled)
                    Logger.Log.Warn("Chyba při uzavírání spojení se serverem:", ex);
            }
        }

        /// <summary>
        /// Inicializuje spojení s GUI.
        /// </summary>
        private Boolean initGuiConnection()
        {
            Boolean result = true;

            if (Logger.Log.IsInfoEnabled)
                Logger.Log.Info("Inicializuji spojení pro GUI...");


            try
            {
                // test
                System.Configuration.Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The executable's configuration is opened up front because
                // RemotingController.InitRemoting needs it. A null result is turned into an
                // exception, so the step fails.
                if (conf == null)
                {
                    throw new Exception("Nenalezen konfigurační soubor.");
                }

                Logger.Log.Info("  Inicializace služeb jádra ...");

                Logger.Log.InfoFormat("  Inicializcae WCF komunikace");
                // WCF services are always created. Remoting is added on top unless the
                // ServiceRemotingUsed setting parses as false.
                WCFController.Instance.CreateServices();

                if (ServiceRuntime.IsRemotingUsed)
                {
                    RemotingController.InitRemoting(conf);
                }

                Logger.Log.Info("Služby jádra připraveny.");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při incializaci síťových služeb:", ex);

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Odinicializuje spojení s GUI.
        /// </summary>
        private void disposeGuiConnection()
        {
            try
            {
                Logger.Log.InfoFormat("  ukončení WCF kanálů...");
                WCFController.Instance.Dispose();
            }
            catch (Exception ex)
            {
                if (Logger.Log.IsWarnEnabled)
                    Logger.Log.Warn("Chyba při odregistrování kanálů WCF:", ex);
            }

            // Unlike the WCF disposal, DisposeRemoting is not inside a try block, so an exception
            // from it propagates to the caller of Stop, after the server connection has already
            // been closed.
            if (ServiceRuntime.IsRemotingUsed)
            {
                RemotingController.DisposeRemoting();
            }
        }

        #endregion METHODS

        #region SUPPORT METHODS
        /// <summary>
        /// Deletes every file matching *.$delete$* in the directory and all of its subdirectories.
        /// If the search itself throws, for example because the directory is missing, the error is
        /// logged once and nothing is deleted. A single file that cannot be deleted is logged, and
        /// the loop moves on to the next file.
        /// </summary>
        private static void checkDeleteOldFiles(string directory)
        {
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.Debug("Hledám a mažu staré, nepotřebné soubory po updatu...");
            try
            {
                string[] files = Directory.GetFiles(directory, "*.$delete$*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.DebugFormat("  mažu souboru {0} ... ", file);
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Log.Error("Chyba při odmazávání souboru!", deleteEx);
                    }
                }
                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.Debug("hotovo");
            }
            catch (Exception exc)
            {
                Logger.Log.Error("Chyba při odmazávání starých souborů...", exc);
            }
        }

        #endregion
    }
}
