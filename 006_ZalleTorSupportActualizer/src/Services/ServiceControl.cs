/*
 * Stops and starts Windows services, either through an external ServiceStarter.exe or directly
 * through ServiceController. The helper receives "stop" or "start", the quoted service name and
 * the timeout, and a nonzero exit code from it counts as failure. Both methods log and rethrow any
 * failure, which lets Updater turn it into a stop or start exit code.
 */
using System;

namespace ZalleTor.Support.Actualizer.Services
{
    /// <summary>
    /// Summary description for ServiceControl.
    /// </summary>
    public class ServiceControl
    {
        /// <summary>
        /// Stop a service.
        /// </summary>
        /// <param name="serviceName">service name to stop.</param>
        /// <param name="timeoutMilliseconds">count of milliseconds to wait</param>
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                // File.Exists with a bare name checks the current working directory, not the
                // folder of this executable.
                if (System.IO.File.Exists("ServiceStarter.exe"))
                {
                    Logger.Log.Info("StopService() externí aplikací ...");
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(
                        "ServiceStarter.exe",
                        string.Format("stop \"{0}\" {1}", serviceName, timeoutMilliseconds)
                    );
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi);
                    // WaitForExit has no limit here; the timeout is only passed on to the helper
                    // as an argument.
                    proc.WaitForExit();
                    if (proc.ExitCode != 0) // chyba
                    {
                        throw new Exception("Chyba zastavení služby externí aplikací!");
                    }
                }
                else
                {
                    Logger.Log.Info("StopService() vnitřně ...");
                    using (var controller = new System.ServiceProcess.ServiceController(serviceName))
                    {
                        // Only a Running service is stopped. In any other status (stopped, paused
                        // or pending) the method returns without stopping or waiting.
                        if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            controller.Stop();
                            // With a positive timeout, WaitForStatus throws
                            // System.ServiceProcess.TimeoutException if the service has not
                            // stopped in time. Zero or a negative value waits without limit.
                            if (timeoutMilliseconds > 0)
                            {
                                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                                controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                            }
                            else
                            {
                                controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                            }
                        }
                        controller.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při zastavování služby!", ex);
                throw;
            }
        }

        /// <summary>
        /// Start a service.
        /// </summary>
        /// <param name="serviceName">service name to start.</param>
        /// <param name="timeoutMilliseconds">count of milliseconds to wait</param>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                if (System.IO.File.Exists("ServiceStarter.exe"))
                {
                    Logger.Log.Info("StartService() externí aplikací ...");
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(
                        "ServiceStarter.exe",
                        string.Format("start \"{0}\" {1}", serviceName, timeoutMilliseconds)
                    );
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi);
                    proc.WaitForExit();
                    if (proc.ExitCode != 0) // chyba
                    {
                        throw new Exception("Chyba startu služby externí aplikací!");
                    }
                }
                else
                {
                    Logger.Log.Info("StartService() vnitřně ...");
                    using (var controller = new System.ServiceProcess.ServiceController(serviceName))
                    {
                        // ServiceController.Start throws InvalidOperationException when the
                        // service cannot be started, for example when it is already running. That
                        // exception reaches the catch below and is rethrown.
                        controller.Start();

                        DateTime start = DateTime.Now;
                        // Polls the status 50 ms after Start and then every 100 ms. Running ends
                        // the wait, and a return to Stopped means startup failed. With a positive
                        // timeout, for example 5000, a service still pending after about 5 seconds
                        // makes this throw. With 0 there is no time limit.
                        System.Threading.Thread.Sleep(50);
                        while (true)
                        {
                            // Refresh is required because ServiceController caches Status; without
                            // it the loop would keep seeing the first value it read.
                            controller.Refresh();
                            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                                break;
                            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                            {
                                throw new Exception("Unable to start service!");
                            }
                            if (timeoutMilliseconds > 0)
                            {
                                if ((DateTime.Now - start).TotalMilliseconds > timeoutMilliseconds)
                                {
                                    throw new Exception("Unable to start du to Timeout");
                                }
                            }
                            System.Threading.Thread.Sleep(100);
                        }
                        controller.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Chyba při spouštění služby!", ex);
                throw;
            }
        }
    }
}
