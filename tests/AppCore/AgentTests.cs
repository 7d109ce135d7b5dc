/*
 * Runs the built agent executable as a child process and checks its command-line modes: console,
 * service under mono-service, help, install and uninstall, plus the removal of update leftovers at
 * start. AgentProcess wraps one such process and gathers its stdout and stderr into one buffer,
 * which WaitFor polls for logged text. It also builds a remoting proxy to the agent's GUI endpoint
 * once that endpoint answers. These tests share the Agent collection with the GUI tests, so xUnit
 * runs them one at a time; they use the same fixed GUI URL, and /kill ends every GUI process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using System.Threading;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;
using Xunit;
using ZalleTor.Tests.AppClient;
using ZalleTor.Tests.Server;

namespace ZalleTor.Tests.AppCore
{
    /// <summary>
    /// App.Core.exe run as its own process in the test folder, where the build puts it with the
    /// App.Core.exe.config and Log4Net.config the project ships; its console log is collected.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        /// <summary>
        /// The fixed port matches the default service URL that GuiCopy replaces in the client's
        /// config.
        /// </summary>
        public const string GuiUrl = "tcp://127.0.0.1:8086/AgentService/ServiceFactory.rem";
        /// <summary>
        /// Folder of the test assembly, taken from the local path of its CodeBase URI.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(AgentProcess).Assembly.CodeBase).LocalPath);

        private readonly Process process;
        /// <summary>
        /// Collects stdout and stderr lines in the order they arrive. It is locked because both
        /// streams' callbacks run on other threads.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        /// <summary>Starts `program arguments` in the agent's folder (program: mono or mono-service).</summary>
        public AgentProcess(string program, string arguments, string folder = null)
        {
            // The agent's layout: the GUI's folder lies beside it.
            Directory.CreateDirectory(Path.Combine(folder ?? Folder, "..", "AppClient"));
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder ?? Folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            process = new Process { StartInfo = start };
            // At the end of a stream e.Data is null, and appending it adds only an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Waits until the agent has logged the text (e.g. that its start is done).</summary>
        public bool WaitFor(string text)
        {
            // Polls up to 150 times with 200 ms between polls, about 30 s. The final check returns
            // false if the text never appeared.
            for (int i = 0; i < 150 && !Output.Contains(text); i++)
                Thread.Sleep(200);
            return Output.Contains(text);
        }

        public void PressEnter()
        {
            // Possible only because stdin is redirected. The console tests send this empty line to
            // stop the agent.
            process.StandardInput.WriteLine();
        }

        /// <summary>SIGTERM, as `kill` of a mono-service process.</summary>
        public void Terminate()
        {
            // Sends SIGTERM through the kill command, since Process.Kill on this platform sends
            // SIGKILL instead.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
        }

        public int ExitCode => process.ExitCode;

        public bool WaitForExit()
        {
            // Gives up after 30 s and leaves the process for Dispose to kill.
            if (!process.WaitForExit(30000))
                return false;
            // Without a timeout it also waits until the redirected output is read.
            process.WaitForExit();
            return true;
        }

        /// <summary>The GUI's remoting proxy once the agent answers (a stale pooled connection fails once).</summary>
        public static IServiceFactory Gui(string url = GuiUrl)
        {
            // Registers one client TCP channel named appcore-tests per test process. The lock and
            // the lookup keep a second call from registering the same name again, which remoting
            // refuses.
            lock (typeof(AgentProcess))
                if (ChannelServices.GetChannel("appcore-tests") == null)
                    ChannelServices.RegisterChannel(new TcpClientChannel("appcore-tests", null), false);
            // Activator.GetObject only builds the proxy; nothing connects until the first call on
            // it.
            IServiceFactory gui = (IServiceFactory)Activator.GetObject(typeof(IServiceFactory), url);
            // Retries GetVersion every 200 ms. The exception filter stops catching once attempt
            // reaches 100, about 20 s after the first try, so that failure reaches the caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    gui.GetVersion();
                    return gui;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kills the agent if a test left it running, so it does not keep holding the GUI port
            // for the next test.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    /// <summary>The agent's start commands, and the GUI processes (their /kill ends every GUI).</summary>
    [Collection("Agent")]
    public class AgentTests
    {
        [Fact]
        public void Console_StartsServesTheGuiAndStopsOnEnter()
        {
            // Console mode: the agent runs in the foreground until an empty line arrives on its
            // stdin.
            using (AgentProcess agent = new AgentProcess("mono", "App.Core.exe /console"))
            {
                Assert.True(agent.WaitFor("Jádro služby agenta bylo nastartováno."), agent.Output);
                IServiceFactory gui = AgentProcess.Gui();
                Guid client = Guid.NewGuid();
                // A fresh client id logs in, and Ping for that id must then return a non-null
                // value.
                Assert.True(gui.LoginAgentGui(client, new UserInfo("tester"), new ClientVariables()));
                Assert.NotNull(gui.Ping(client));
                Assert.Equal(typeof(IServiceFactory).Assembly.GetName().Version, gui.GetVersion());
                Assert.False(gui.GetServiceProperties().StartedAsService);
                // The agent must report its log folder as Logs under its own folder, which here is
                // the test's output folder.
                Assert.Equal(Path.Combine(AgentProcess.Folder, "Logs"), gui.GetLogsDirectory());

                agent.PressEnter();
                Assert.True(agent.WaitForExit());
                Assert.Contains("Jádro služby agenta bylo ukončeno.", agent.Output);
                // No line of the whole run's output may contain ERROR.
                Assert.DoesNotContain("ERROR", agent.Output);
                // Once the agent has exited, nothing listens, so the proxy's next call must fail.
                Assert.ThrowsAny<Exception>(() => gui.GetVersion());
            }
        }

        [Fact]
        public void Service_StartsAndStopsTheCore()
        {
            // A unique lock file path for mono-service's -l option, so no lock left by an earlier
            // run is in the way.
            string lockFile = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N") + ".lock");
            // --no-daemon keeps mono-service in the foreground, so its output is captured and the
            // started process is the service itself.
            using (AgentProcess agent = new AgentProcess("mono-service", "--no-daemon -l:" + lockFile + " App.Core.exe"))
            {
                Assert.True(agent.WaitFor("Agent byl nastartován jako služba..."), agent.Output);
                ServiceProperties properties = AgentProcess.Gui().GetServiceProperties();
                Assert.True(properties.StartedAsService);
                Assert.Equal("AgentService", properties.ServiceName);

                // SIGTERM stops the service. Both the core's stop message and the service's stop
                // message must follow.
                agent.Terminate();
                Assert.True(agent.WaitForExit());
                Assert.Contains("Jádro služby agenta bylo ukončeno.", agent.Output);
                Assert.Contains("Služba byla zastavena...", agent.Output);
            }
        }

        [Fact]
        public void Start_RemovesUpdateLeftoversHereAndInTheGuiFolder_ThenChecksForAnInterruptedUpdate()
        {
            using (AgentSite site = new AgentSite("tcp://127.0.0.1:1"))
            {
                // The GUI folder that AgentSite creates beside the agent's folder.
                string gui = Path.Combine(site.Root, "AppClient");
                // Files carrying the $delete$ suffix and a number, one in the agent folder and one
                // in the GUI folder. The config without the suffix must survive the cleanup.
                string[] leftovers = { site["App.Base.dll.$delete$1"], Path.Combine(gui, "App.Client.exe.$delete$0") };
                string kept = Path.Combine(gui, "App.Client.exe.config");
                foreach (string file in leftovers)
                    File.WriteAllText(file, "old");
                File.WriteAllText(kept, "");
                // The agent's installer from an update: it answers the check with 0, nothing to finish.
                Directory.CreateDirectory(site["Update"]);
                // A shell script stands in for the updater. It writes the arguments it receives to
                // args.txt next to itself and exits with 0.
                File.WriteAllText(site["Update/Support.App.Updater.exe"], "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
                // Made executable so the agent can start it directly.
                Process.Start("chmod", "+x " + site["Update/Support.App.Updater.exe"]).WaitForExit();

                Assert.True(site.Start().WaitFor("Jádro služby agenta bylo nastartováno."), site.Agent.Output);
                Assert.False(File.Exists(leftovers[0]));
                Assert.False(File.Exists(leftovers[1]));
                Assert.True(File.Exists(kept));
                // The agent must have called the updater with /check as its only argument.
                Assert.Equal("/check", File.ReadAllText(site["Update/args.txt"]).Trim());
                Assert.Contains("Agent nemá staženou novější verzi, pokračuji ve startu jádra...", site.Agent.Output);
            }
        }

        [Fact]
        public void Help_PrintsTheParameters()
        {
            // Both spellings of the help switch must print the help and exit without further
            // input.
            foreach (string option in new[] { "/help", "/?" })
                using (AgentProcess agent = new AgentProcess("mono", "App.Core.exe " + option))
                {
                    Assert.True(agent.WaitForExit());
                    Assert.Contains("Nápověda pro parametry příkazové řádky:", agent.Output);
                    Assert.Contains("/uninstallall", agent.Output);
                }
        }

        [Fact]
        public void UninstallAll_EndsTheRunningGuiAfterTheServiceManagerFails()
        {
            using (AgentSite site = new AgentSite("tcp://127.0.0.1:1"))
            {
                // The GUI copy is placed in the site's AppClient folder, the folder that lies
                // beside the agent.
                string gui = GuiTests.GuiCopy(dir: Path.Combine(site.Root, "AppClient"));
                Process running = GuiTests.StartGui(gui, "");
                try
                {
                    // With no agent running, the GUI's start ends with result = False, but the
                    // process keeps running until the uninstall ends it.
                    Assert.True(GuiTests.WaitLog(gui, "AgentGuiStartup.Start() hotovo, result = False", 1), GuiTests.ReadLog(gui));
                    // Started from another folder, it still finds its config and the GUI beside it.
                    string elsewhere = Directory.CreateDirectory(site["Logs"]).FullName;
                    // The exe is given by its full path, since the working folder is Logs and not
                    // the agent's folder.
                    using (AgentProcess agent = new AgentProcess("mono", site["App.Core.exe"] + " /uninstallall", elsewhere))
                    {
                        Assert.True(agent.WaitForExit());
                        Assert.Contains("Pokus o odinstalování služby \"AgentService\"", agent.Output);
                        // The service-manager step logs an error, yet the run goes on to the agent
                        // stop that ends the running GUI.
                        Assert.Contains("ERROR Chyba při odinstalování služby!", agent.Output);
                        Assert.Contains("Zastavení agenta ...", agent.Output);
                    }
                    // The GUI started above must exit within 30 s as a result of the uninstall.
                    Assert.True(running.WaitForExit(30000));
                }
                finally
                {
                    if (!running.HasExited)
                        running.Kill();
                }
            }
        }

        [Fact]
        public void Install_EndsAtTheServiceManagerWithItsLoggedError()
        {
            // The install run must log the service name it used and then the logged error from the
            // service manager, and it must exit on its own.
            using (AgentProcess agent = new AgentProcess("mono", "App.Core.exe /install"))
            {
                Assert.True(agent.WaitForExit());
                Assert.Contains("název = AgentService", agent.Output);
                Assert.Contains("ERROR Došlo k chybě při instalování služby!", agent.Output);
            }
        }
    }
}
