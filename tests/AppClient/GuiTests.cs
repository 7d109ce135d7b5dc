/*
 * Exercises the tray GUI in two ways. In-process, it builds the tray form while no agent is
 * reachable and clicks its menu items. Out-of-process, it copies the built client to a temp
 * folder, starts it under mono and reads its log file. GuiCopy, StartGui, ReadLog and WaitLog make
 * up the out-of-process path and are reused by the agent tests; GuiCopy must run first, since the
 * others work on the folder it returns. The in-process test touches shared singletons, so WithTray
 * clears the event handlers the tray leaves on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Xunit;
using ZalleTor.App.Client;
using ZalleTor.App.Client.Applications;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Runtime.ServiceState;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.Tests.Server;

namespace ZalleTor.Tests.AppClient
{
    /// <summary>
    /// The tray GUI with the agent down through its own classes, and as its own processes;
    /// AgentGuiTests run the jobs against a real agent. Windows Forms under Mono need an X display (DISPLAY,
    /// e.g. Xvfb). In the collection of the agent's process tests: /kill ends every GUI process.
    /// </summary>
    [Collection("Agent")]
    public class GuiTests
    {
        /// <summary>
        /// Finds private, public, static and instance members alike, for the fields that are read
        /// and reset by reflection below.
        /// </summary>
        private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Gives the shared notifier a new tray icon before each test, but only when a notifier
        /// instance exists.
        /// </summary>
        public GuiTests()
        {
            if (Notifier.Instance != null)
                Notifier.Instance.Init(new NotifyIcon());
        }

        /// <summary>
        /// Messages of the given level that the shared GUI log cache holds at the moment of the
        /// call.
        /// </summary>
        private static List<string> Log(GuiLogCacheItem.Level level)
        {
            return GuiLogCache.Instance.GetItems().Where(i => i.Type == level).Select(i => i.Message).ToList();
        }

        [Fact]
        public void TrayMenu_WithAgentDown_OpensTheFormsAndReportsWhatFails()
        {
            // Sets the disconnected state before the tray is built, so the menu actions below run
            // without a reachable agent.
            AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.DisconnectedFromService;
            WithTray(tray => {
                Assert.Equal(new Size(16, 16), AgentGuiRuntime.IconViaConnected.Size);
                // Private fields are set and read by reflection: the service name the menu actions
                // use, and the right-click popup menu.
                typeof(AgentTrayForm).GetField("lastServiceName", Any).SetValue(tray, "AgentService");
                PopupMenu menu = (PopupMenu)typeof(AgentTrayForm).GetField("popupMenuTrayRight", Any).GetValue(tray);
                // Shows the advanced items before the popup opens. The click helper finds items
                // only by their exact caption.
                PackageMenuController.SetAdvancedVisibility(menu, true);
                menu.ShowPopup(Point.Empty);
                // Clicks the first item whose text matches. A missing caption makes First throw,
                // which fails the test.
                Action<string> click = caption => menu.Strip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == caption).PerformClick();

                click("O aplikaci");
                click("Informace o jádře");
                click("Historie akcí");
                click("Aktualizace aplikací");
                click("Připojit");
                click("Zastavení služby");
                menu.Strip.Close();

                // The about and service-state windows are held in static fields, while the log
                // viewer is found only among the open forms.
                Assert.NotNull(AboutForm.runningForm);
                Assert.NotNull(ServiceStateForm.SingletonForm);
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is LogViewForm);
                // The logged warnings and the error show that the update, connect and start
                // actions each failed without an agent.
                Assert.Contains("Aktualizaci seznamu aplikací není možné spustit.", Log(GuiLogCacheItem.Level.Warning));
                Assert.Contains("Nepodařilo se připojit ke službě agenta!", Log(GuiLogCacheItem.Level.Warning));
                Assert.Contains(Log(GuiLogCacheItem.Level.Error), m => m.StartsWith("Došlo k chybě při spuštění jádra agenta"));
                Assert.Equal("Aplikace je odpojena od jádra agenta.", ((Label)typeof(ServiceStateForm).GetField("labelCurrent", Any).GetValue(ServiceStateForm.SingletonForm)).Text);
                AboutForm.runningForm.Close();
                ServiceStateForm.SingletonForm.Close();
                // Closing each form must reset its static reference to null.
                Assert.Null(AboutForm.runningForm);
                Assert.Null(ServiceStateForm.SingletonForm);
            });
        }

        /// <summary>The tray form with its window handle; afterwards its runtime and cache listeners are removed.</summary>
        private static void WithTray(Action<AgentTrayForm> action)
        {
            AgentTrayForm tray = new AgentTrayForm();
            try
            {
                // Reading Handle forces the form's window handle to be created before the action
                // runs.
                IntPtr handle = tray.Handle;
                action(tray);
            }
            finally
            {
                // Stops the runtime's startup and sets the event fields on the shared runtime and
                // package cache to null, so handlers tied to this tray do not stay attached to the
                // singletons.
                AgentGuiRuntime.Instance.Startup.Stop(false);
                typeof(AgentGuiRuntime).GetField("ConnectedChanged", Any).SetValue(AgentGuiRuntime.Instance, null);
                typeof(PackageCache).GetField("PackageListActualizedEvent", Any).SetValue(PackageCache.Instance, null);
            }
        }

        [Fact]
        public void Start_WithoutAgent_CleansUpAndGoesOffline_ThenKillEndsBothInstances()
        {
            string dir = GuiCopy();
            // The $delete$ marker on a file in Localization tests that start-up removes such
            // leftovers.
            File.WriteAllText(Path.Combine(dir, "Localization", "old.xml.$delete$1"), "");
            // No agent listens on the default URL GuiCopy writes, so each instance is expected to
            // log a failed start with result = False.
            Process first = StartGui(dir, ""), second = null;
            try
            {
                // The counts 1 and then 2 work because both instances write to the same log file
                // in the copied folder.
                Assert.True(WaitLog(dir, "AgentGuiStartup.Start() hotovo, result = False", 1), "first start");
                second = StartGui(dir, "");
                Assert.True(WaitLog(dir, "AgentGuiStartup.Start() hotovo, result = False", 2), "second start");
                string log = ReadLog(dir);
                Assert.Contains("nalezeno 1 českých textů pro lokalizaci", log);
                Assert.Contains("new = DisconnectedFromService", log);
                Assert.False(File.Exists(Path.Combine(dir, "Localization", "old.xml.$delete$1")));

                // A third instance started with /kill must end within 30 s, and each running
                // instance must then end within 10 s.
                Process kill = StartGui(dir, "/kill");
                Assert.True(kill.WaitForExit(30000));
                Assert.True(first.WaitForExit(10000) && second.WaitForExit(10000), "both ended");
            }
            finally
            {
                // Kills any instance still running, so the folder is no longer in use when it is
                // deleted.
                foreach (Process p in new[] { first, second })
                    if (p != null && !p.HasExited)
                        p.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void VersionCheck_AReplacedExeOfAnotherVersionRestartsTheGui()
        {
            // The agent's server URL points at port 1; only its GUI endpoint matters here.
            using (AgentSite site = new AgentSite("tcp://127.0.0.1:1"))
            {
                Assert.True(site.Start().WaitFor("Jádro služby agenta bylo nastartováno."), site.Agent.Output);
                // The GUI copy is pointed at this agent's own GUI URL, with the trailing slash
                // removed.
                string dir = GuiCopy(site.GuiUrl.TrimEnd('/'));
                Process gui = StartGui(dir, "");
                try
                {
                    Assert.True(WaitLog(dir, "AgentGuiStartup.Start() hotovo, result = True", 1), ReadLog(dir));
                    // An update renames the running exe and copies the new one in; the agent restarts.
                    string exe = Path.Combine(dir, "App.Client.exe");
                    File.Move(exe, exe + ".$delete$1");
                    // Any file can serve as the new exe here; the version it carries differs from
                    // the running GUI's, which the logged message compares.
                    File.Copy(Path.Combine(dir, "log4net.dll"), exe);
                    site.Agent.PressEnter();
                    // The wait lasts up to 300 polls of 100 ms, about 30 s, and the log text
                    // becomes the assert message on failure.
                    Assert.True(WaitLog(dir, "Zjištěna instalace rozdílné verze GUI \"1.0.0.0\" vs \"2.0.12.0\", provedu restart GUI.", 1), ReadLog(dir));
                }
                finally
                {
                    gui.Kill();
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// bin/AppClient copied to the folder (default a new one), pointed at the agent's GUI url (default a port
        /// where no agent listens), logging at DEBUG.
        /// </summary>
        internal static string GuiCopy(string serviceUrl = "tcp://127.0.0.1:8099/AgentService", string dir = null)
        {
            // Walks up from the test's base directory until it reaches the folder that holds
            // App.slnx, then takes bin/AppClient from there.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "App.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string source = Path.Combine(root, "bin", "AppClient");
            dir = dir ?? Path.Combine(Path.GetTempPath(), "appclient-" + Guid.NewGuid().ToString("N"));
            // Copies every file below the source, keeping relative paths, except files whose path
            // contains a /Logs/ segment. The filter matches only '/' separators.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Logs/")))
            {
                // source.Length + 1 also skips the separator that follows the source folder name.
                string target = Path.Combine(dir, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(dir, "App.Client.exe.config");
            // Makes two text replacements in the copied config: the default service URL becomes
            // the given one, and the INFO log level becomes DEBUG, so debug lines are logged too.
            File.WriteAllText(config, File.ReadAllText(config).Replace("tcp://127.0.0.1:8086/AgentService", serviceUrl).Replace("<level value=\"INFO\" />", "<level value=\"DEBUG\" />"));
            return dir;
        }

        internal static Process StartGui(string dir, string args)
        {
            // Runs the client under mono in the copied folder. MONO_IOMAP=all makes mono tolerate
            // differences of case and separator in file paths.
            ProcessStartInfo info = new ProcessStartInfo("mono", "App.Client.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        internal static string ReadLog(string dir)
        {
            string path = Path.Combine(dir, "Logs", "App.Client.log");
            if (!File.Exists(path))
                return "";
            // Opens the log with ReadWrite and Delete sharing, so it can be read while the GUI
            // process still has it open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        internal static bool WaitLog(string dir, string text, int count)
        {
            // Splitting on the text gives one more piece than there are occurrences, so Length >
            // count means at least count occurrences; for example, two occurrences give 3 pieces,
            // and 3 > 2. It polls 300 times with 100 ms between polls, about 30 s.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                if (ReadLog(dir).Split(new[] { text }, StringSplitOptions.None).Length > count)
                    return true;
            return false;
        }
    }
}
