/*
 * Installs and uninstalls the agent's Windows service. Both operations read the service name from
 * the ServiceName app setting of App.Core.exe's configuration in the base directory, then use
 * ServiceInstall to check, create or remove the service. Installing an existing service only
 * starts it, and uninstalling a missing one succeeds without doing anything. Errors are logged and
 * reported as a false result rather than thrown.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Configuration;
using System.IO;
using ZalleTor.App.Base.Registration;
using ZalleTor.App.Base.Utility.Services;
using BaseUtility = ZalleTor.App.Base.Utility;
using CoreConfig= ZalleTor.App.Core.ServiceConfiguration;

namespace ZalleTor.App.Core.Service
{
    /// <summary>
    /// Třída obsluhující instalaci a chod služby.
    /// </summary>
    public class AgentServiceControl
    {
        /// <summary>
        /// Combined with the base directory to locate both the configuration file and, on install,
        /// the binary registered for the service.
        /// </summary>
        public const string ExecutableFile = "App.Core.exe";

        internal bool DoUninstall()
        {
            try
            {
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExecutableFile);
                Configuration config = ConfigurationManager.OpenExeConfiguration(fileName);
                // A missing ServiceName setting makes the indexer return null; the resulting
                // exception is caught below and gives false.
                string serviceName = config.AppSettings.Settings["ServiceName"].Value;

                Logger.Log.InfoFormat("Pokus o odinstalování služby \"{0}\"", serviceName);

                ServiceInstall installer = new ServiceInstall();
                bool serviceExists = installer.ExistsService(serviceName);
                if (!serviceExists) 
                {
                    Logger.Log.Info("Služba Agenta nebyla zatím nainstalována, není potřeba jí rušit.");
                    return true;
                }

                // Zastaví službu
                try
                {
                    ServiceController controller = new ServiceController(serviceName);

                    try
                    {
                        // Stop is sent only when the service is neither stopped nor already
                        // stopping. Either way the call then waits up to 30 seconds for the
                        // Stopped state.
                        if (controller.Status != ServiceControllerStatus.Stopped
                            && controller.Status != ServiceControllerStatus.StopPending)
                        {
                            controller.Stop();
                        }

                        controller.Refresh();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0,0,30));
                    }
                    finally
                    {
                        controller.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A failed or timed-out stop is only logged; the uninstall is still attempted.
                    Logger.Log.Error("Chyba při zastavování služby...", ex);
                }

                bool result = installer.UnInstallService(serviceName);

                if (result)
                {
                    Logger.Log.InfoFormat("Služba serveru byla odinstalována.");
                }
                else
                {
                    Logger.Log.WarnFormat("Službu server se nepodařilo odinstalovat.");
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při odinstalování služby!",ex);
                return false;
            }
        }

        /// <summary>
        /// Provede vlastní instalaci služby.
        /// </summary>
        /// <returns>True/False.</returns>
        public bool DoInstall(string userName, string password, bool startService)
        {
            try
            {
                string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExecutableFile);

                Configuration config = ConfigurationManager.OpenExeConfiguration(fileName);
                string serviceName = config.AppSettings.Settings["ServiceName"].Value;
                string serviceDependency = config.AppSettings.Settings["ServiceDependency"].Value;

                Logger.Log.Info("Parametry instalace služby:");
                Logger.Log.Info("  název = " + serviceName);
                Logger.Log.Info("  závislosti = " + serviceDependency);
                if (string.IsNullOrEmpty(userName))
                {
                    Logger.Log.Info("  typ účtu = LocalSystem");
                }
                else
                {
                    Logger.Log.Info("  typ účtu = User");
                    Logger.Log.Info("  uživatel = " + userName);
                    // The password itself is never logged, only a mask when one was given.
                    Logger.Log.Info("  password = " + (string.IsNullOrEmpty(password) ? "" : "*******"));
                }

                ServiceInstall installer = new ServiceInstall();

                bool serviceExists = installer.ExistsService(serviceName);
                // An existing service is not reinstalled or updated. It is started with a 10
                // second timeout and true is returned.
                if (serviceExists)
                {
                    Logger.Log.WarnFormat("Služba agenta {0} je v systému již nainstalována, použijte parametr /uninstall pro její odinstalování.", serviceName);

                    Logger.Log.Info("Startuji službu ...");
                    ServiceControlUtility.StartService(serviceName, 10 * 1000);
                    Logger.Log.Info("Startuji byla nastartována, nedošlo k instalaci služby.");

                    return true;
                }

                // The service name doubles as the display name; startService decides whether the
                // service is started after it is created.
                bool result = installer.InstallService(fileName, serviceName, serviceName, userName, password, serviceDependency, startService, true);

                if (result)
                {
                    Logger.Log.InfoFormat("Služba serveru byla úspěšně nainstalována.");

                    return true;
                }

                Logger.Log.Warn("Došlo k chybě, službu se nepodařilo nainstalovat.");

                return false;
            }
            catch(OpenServiceControllerException)
            {
                Logger.Log.Error("Došlo k chybě, pravděpodobně nemáte dostatečná oprávnění na práci se službami!");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při instalování služby!",ex);
                return false;
            }
        }
    }
}
