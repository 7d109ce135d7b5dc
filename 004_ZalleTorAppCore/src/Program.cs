/*
 * Entry point of the agent core process. It parses command-line switches, then runs one action:
 * the core in a console, installing or uninstalling the Windows service, printing help, a full
 * setup or full removal together with the GUI client, or handing control to the Service Control
 * Manager. Setup and removal use AgentServiceControl for the service, then start App.Client.exe
 * from the sibling AppClient folder and add or remove its value under the machine-wide Run
 * registry key. Any exception escaping the chosen action is logged, and in console mode it is also
 * shown in a message box.
 */
using System;
using System.ServiceProcess;
using System.IO;

namespace ZalleTor.App.Core
{
    /// <summary>
    /// Hlavní třída programu.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Hlavni vstupní metoda programu.
        /// </summary>
        /// <param name="args">Jednotlivé argumenty.</param>
        static void Main(string[] args)
        {
            bool parameterConsole = false;
            bool parameterInstall = false;
            bool parameterUninstall = false;
            bool parameterHelp = false;
            bool parameterSetup = false;
            bool parameterUninstallAll = false;
            string user = null;
            string password = null;

            // Switches are compared lower-cased, so /Install and /INSTALL match. Unknown arguments
            // are ignored, and a repeated switch just sets the same flag again.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLower())
                {
                    case "/console":
                        parameterConsole = true;
                        break;
                    case "/install":
                        parameterInstall = true;
                        break;
                    case "/uninstall":
                        parameterUninstall = true;
                        break;
                    case "/user":
                    case "/u":
                        // For /u and /p the value is taken from the next argument only if one
                        // exists, and i is advanced so that value is not parsed as a switch. A
                        // trailing /u or /p without a value leaves user or password null.
                        if (i < args.Length - 1)
                        {
                            user = args[i + 1];
                            i++;
                        }
                        break;
                    case "/password":
                    case "/p":
                        if (i < args.Length - 1)
                        {
                            password = args[i + 1];
                            i++;
                        }
                        break;
                    case "/?":
                    case "/help":
                        parameterHelp = true;
                        break;
                    case "/setup":
                        parameterSetup = true;
                        break;
                    case "/uninstallall":
                        parameterUninstallAll = true;
                        break;
                }
            }

            try
            {
                // Only one action runs, picked in this order: console, uninstall, install, help,
                // setup, uninstall-all, then service mode. Example: /install /uninstall
                // uninstalls.
                if (parameterConsole)
                {
                    runConsole();
                }
                else if (parameterUninstall)
                {
                    Logger.Log.Info("Odinstalace služby...");
                    Service.AgentServiceControl instalator = new Service.AgentServiceControl();
                    instalator.DoUninstall();
                }
                else if (parameterInstall)
                {
                    Logger.Log.Info("Instalace služby...");
                    Service.AgentServiceControl instalator = new Service.AgentServiceControl();
                    // A null user is passed on when /u was not given; DoInstall then logs the
                    // LocalSystem account type.
                    instalator.DoInstall(user, password, true);
                }
                else if (parameterHelp)
                {
                    printHelp();
                }
                else if (parameterSetup)
                {
                    doSetup(user, password);
                }
                else if (parameterUninstallAll)
                {
                    doUninstallAll();
                }
                else
                {
                    Logger.Log.Info("Bude startovat služba ...");

                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[] { new Service.AgentService() };
                    // With no action switch the process runs as a service; ServiceBase.Run blocks
                    // until the service stops.
                    ServiceBase.Run(ServicesToRun);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Neočekávaná chyba agenta !", ex);
                // Only in console mode is the error shown to the user, with the window kept open
                // until Enter.
                if (parameterConsole)
                {
                    System.Windows.Forms.MessageBox.Show("Došlo ke kritické chybě při startu agenta!\nSlužba není připravena k použiti.", "Chyba", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    Console.ReadLine();
                }
            }
        }

        private static void doUninstallAll()
        {
            Logger.Log.Info("Kompletní odinstalace agenta (služby i GUI] ...");
            Logger.Log.Info("  Odinstalace služby...");
            Service.AgentServiceControl instalator = new Service.AgentServiceControl();
            instalator.DoUninstall();

            // The GUI client is expected at ..\AppClient\App.Client.exe relative to the base
            // directory. If it is absent, only a warning is logged and the registry step is
            // skipped.
            string programName = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\AppClient\App.Client.exe"));
            if (File.Exists(programName))
            {
                Logger.Log.Info("  Zastavení agenta ...");
                // The client is started with /kill and is not waited for, so removal of the
                // registry value follows at once.
                System.Diagnostics.Process.Start(programName, "/kill");

                Logger.Log.Info("  Odstranění agenta z registrů ...");
                try
                {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    // Passing false means a missing value does not throw. A registry failure logs
                    // and returns early, skipping the final completion message.
                    key.DeleteValue("Správce aplikací Agent GUI", false);
                    key.Flush();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Chyba zápisu do registrů ...!", ex);
                    return;
                }
            }
            else
            {
                Logger.Log.Warn("Agent nebyl nalezen v očekávané cestě " + programName);
            }

            Logger.Log.Info("Kompletní odinstalace agenta (služby i GUI] hotovo.");
        }

        private static void doSetup(string userName, string password)
        {
            Logger.Log.Info("Instalace agenta (služby i GUI] ...");
            Logger.Log.Info("  Instalace služby...");
            Service.AgentServiceControl instalator = new Service.AgentServiceControl();
            // The boolean result of DoInstall is ignored here; the GUI steps below follow in
            // either case.
            instalator.DoInstall(userName, password, true);

            string programName = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\AppClient\App.Client.exe"));
            if (File.Exists(programName))
            {
                Logger.Log.Info("  Spuštění agenta ...");
                System.Diagnostics.Process.Start(programName);

                Logger.Log.Info("  Přidání agenta do registrů ...");
                try
                {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                    // Writes the full client path under the HKLM Run key so Windows starts the GUI
                    // at logon; an existing value of the same name is overwritten.
                    key.SetValue("Správce aplikací Agent GUI", programName);
                    key.Flush();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Chyba zápisu do registrů ...!", ex);
                    return;
                }
            }
            else
            {
                Logger.Log.Warn("Agent nebyl nalezen v očekávané cestě " + programName);
            }

            Logger.Log.Info("Instalace agenta (služby i GUI] hotovo.");
        }

        /// <summary>
        /// Metoda vytiskne nápovědu.
        /// </summary>
        private static void printHelp()
        {
            Console.WriteLine("Nápověda pro parametry příkazové řádky:");
            Console.WriteLine("  /console                         Spustí server jako konzolovou aplikaci");
            Console.WriteLine("  /install                         Nainstaluje službu pro účet LocalSystem");
            Console.WriteLine("  /install /u uzivatel /p heslo    Nainstaluje službu pod zadaným uživatelem");
            Console.WriteLine("  /uninstall                       Odinstaluje službu");
            Console.WriteLine("  /setup [/u uzivatel /p heslo]    Nainstaluje a spustí službu, spustí agenta a nastaví GUI po spuštění Windows.");
            Console.WriteLine("  /uninstallall                    Odinstaluje službu, pokusi se zastavit agent a odstrani z GUI z po spuštění.");
            Console.WriteLine("  /?                               Vytiskne tuto nápovědu");
            Console.WriteLine("Poznámka: parametry služby se definují v konfiguračním souboru");
        }

        /// <summary>
        /// Metoda spouštějící agenta jako konzolovou aplikaci.
        /// </summary>
        private static void runConsole()
        {
            // aby byl pro service work-ing-path i config váže na adresář pro app-v
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            Console.WriteLine(@"Start serveru z konzole...");
            // Marks the runtime as not started by the Service Control Manager before the core is
            // created.
            Runtime.ServiceRuntime.Properties.StartedAsService = false;

            AgentServiceCore agent = new AgentServiceCore();
            
            bool agentStarted = agent.Start();

            if (agentStarted)
            {
                Console.WriteLine(@"Jádro agenta ukončíte stiskem klávesy enter...");
                Console.ReadLine();                
            }
            else
            {
                Console.WriteLine(@"Jádro agenta nebyla nastartována korektně, stiskněte enter pro ukončení aplikace...");
            }

            // Stop is called whether or not Start reported success.
            agent.Stop();
        }
    }
}
