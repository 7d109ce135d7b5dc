/*
 * Stops and starts services by name through ServiceController and checks whether a service name is
 * installed. Stopping and starting block until the service reaches the wanted state or the timeout
 * passes. Any failure is logged as an error and rethrown.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace ZalleTor.App.Base.Utility.Services;

public class ServiceControlUtility
{
    public static void StopService(string serviceName, int timeoutMilliseconds)
    {
        try
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                service.Stop();
                // A timeout of zero or less waits with no limit. Otherwise WaitForStatus throws
                // once the timeout passes without the service stopping.
                if (timeoutMilliseconds > 0)
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                else
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                service.Close();
            }
        }
        catch (System.Exception ex)
        {
            Logger.Log.Error("Chyba při zastavování služby!", ex);
            throw;
        }
    }

    public static void StartService(string serviceName, int timeoutMilliseconds)
    {
        try
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                service.Start();

                DateTime started = DateTime.Now;

                // Polls after 50 ms and then every 100 ms. Refresh is needed because Status is
                // cached and would not change otherwise.
                Thread.Sleep(50);

                while (true)
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        break;
                    }
                    // A service that is back in Stopped after the start request is treated as a
                    // failed start.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        throw new Exception("Unable to start service!");
                    }
                    // A timeout of zero or less polls indefinitely. The elapsed time is checked
                    // between sleeps, so with 5000 ms the error comes just after 5 seconds, up to
                    // about 100 ms late.
                    if (timeoutMilliseconds > 0)
                    {
                        if ((DateTime.Now - started).TotalMilliseconds > timeoutMilliseconds)
                        {
                            throw new Exception("Unable to start du to Timeout");
                        }
                    }
                    Thread.Sleep(100);
                }
                service.Close();
            }
        }
        catch (System.Exception ex)
        {
            Logger.Log.Error("Chyba při spouštění služby!", ex);
            throw;
        }
    }

    public static bool IsServiceInstalled(string serviceName)
    {
        try
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // Compares the service name, not the display name, using an exact case-sensitive
                // match.
                if (service.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;
        }
        catch (System.Exception ex)
        {
            Logger.Log.Error("Chyba při testování přítomnosti služby!", ex);
            throw;
        }
    }
}
