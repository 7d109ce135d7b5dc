/*
 * Command-line entry point that starts or stops a Windows service by name through
 * ServiceControlUtility, logging each step with log4net. It expects three arguments: an action,
 * the service name and a timeout parsed as an integer; with fewer than three it only logs a usage
 * line. The exit code is 0 after any run that does not throw, including the usage case, and -1
 * when anything throws, such as a non-numeric timeout.
 */
using System;

namespace ZalleTor.U7.Base.Services
{
    using System;
    using System.ServiceProcess;
    using ZalleTor.App.Base.Utility.Services;

    class Program
    {
        static void Main(string[] args)
        {
            // Logger lies in U7.Base, so log4net would look there for a configurator attribute;
            // the log4net section of ServiceStarter.exe.config is read here instead.
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                if (args.Length < 3)
                {
                    Logger.Log.Info("ServiceUtils.exe <start|stop> <service name> <timeout>");
                }
                else
                {
                    string serviceName = args[1];

                    // Any action other than "start", after lowering case and trimming, stops the
                    // service; for example "Stop", "x" or "restart" all lead to StopService.
                    bool start = args[0].ToLower().Trim() == "start";
                    int timeout = int.Parse(args[2]);

                    if (start)
                    {
                        Logger.Log.InfoFormat("Startuji službu {0}, timeout = {1}...", serviceName, timeout);
                        ServiceControlUtility.StartService(serviceName, timeout);
                        Logger.Log.InfoFormat("Start služby dokončen.");
                    }
                    else
                    {
                        Logger.Log.InfoFormat("Zastavuji službu {0}, timeout = {1}...", serviceName, timeout);
                        ServiceControlUtility.StopService(serviceName, timeout);
                        Logger.Log.InfoFormat("Zastavení služby dokončeno.");

                    }
                }

                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Exception!", ex);
                Environment.ExitCode = -1;
            }
        }

        
    }
}
