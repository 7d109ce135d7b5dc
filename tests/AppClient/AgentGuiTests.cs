// Tests of the GUI's jobs against a real agent: App.Client.exe runs in an application domain of
// the test process, its tray form driven as a user's clicks would, against the agent (a copy of bin/AppCore
// as its own process) and the deployment server stand-in with the sample data and packages of two more
// categories.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Win32;
using Xunit;
using ZalleTor.App.Client;
using ZalleTor.App.Client.Applications;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Runtime.ServiceState;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.Tests.DeploymentServer;
using ZalleTor.Tests.Server;

namespace ZalleTor.Tests.AppClient
{
    /// <summary>
    /// Test helper: the running GUI, seen from inside its application domain; each call runs on its tray
    /// form's thread.
    /// </summary>
    public sealed class TrayGui : MarshalByRefObject
    {
        /// <summary>
        /// Reflection reaches the private handlers and fields of the tray form and its controls,
        /// which the tests call as the system or a user would.
        /// </summary>
        private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Program.Form is checked first, so until Main has created the tray form the GUI counts as
        /// not connected.
        /// </summary>
        public bool Connected => Program.Form != null && AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.Connected;

        /// <summary>
        /// Null when the GUI's package cache does not hold the package yet.
        /// </summary>
        public UserPackageStateEnum? State(Guid packageId) => PackageCache.Instance.GetPackage(packageId)?.State;

        /// <summary>
        /// Windows Forms controls must be used on the thread that created them; Invoke runs the
        /// action there, waits for it and passes its result back to this caller.
        /// </summary>
        private static T onTray<T>(Func<AgentTrayForm, T> action)
        {
            return (T)Program.Form.Invoke(new Func<T>(() => action(Program.Form)));
        }

        /// <summary>
        /// A click on the tray icon; returns the menu's shown items as "caption(submenu items)" and clicks the
        /// item on the path given, adding the ARGB of its glyph's center.
        /// </summary>
        public string Tray(MouseButtons button, params string[] path)
        {
            return onTray(tray => {
                // Calls the tray icon's private mouse-up handler with a null sender, as a click
                // would, and then reads that button's menu from its field.
                typeof(AgentTrayForm).GetMethod("notifyIconSysTray_MouseUp", Any).Invoke(tray, new object[] { null, new MouseEventArgs(button, 1, 0, 0, 0) });
                ContextMenuStrip strip = ((PopupMenu)typeof(AgentTrayForm).GetField(button == MouseButtons.Left ? "popupMenuTrayLeft" : "popupMenuTrayRight", Any).GetValue(tray)).Strip;
                // The captions are rendered before any click, so the returned text shows the menu
                // as it was when opened.
                string shown = render(strip.Items);
                ToolStripMenuItem item = null;
                // Each caption is looked up among the previous item's dropdown items, starting at
                // the strip; Single throws when a caption is missing or appears twice, and the
                // test fails.
                foreach (string caption in path)
                    item = (item == null ? strip.Items : item.DropDownItems).OfType<ToolStripMenuItem>().Single(i => i.Text == caption);
                if (item != null) {
                    // Tests compare the pixel at (8, 8) of the item's glyph with the same pixel of
                    // the package's icon file, which checks that the icon is shown.
                    shown += " " + ((System.Drawing.Bitmap)item.Image).GetPixel(8, 8).ToArgb();
                    item.PerformClick();
                }
                strip.Close();
                return shown;
            });
        }

        /// <summary>
        /// Only available items are listed, separated by spaces, with their submenus in
        /// parentheses, e.g. "Office(Text(Word) Broken Calc)".
        /// </summary>
        private static string render(ToolStripItemCollection items)
        {
            return string.Join(" ", items.OfType<ToolStripMenuItem>().Where(i => i.Available)
                .Select(i => i.Text + (i.DropDownItems.Count > 0 ? "(" + render(i.DropDownItems) + ")" : "")));
        }

        /// <summary>
        /// The applications overview (right-click menu) with the package's row focused; clicks the button
        /// given and returns the row's state and the enabled buttons.
        /// </summary>
        public string Overview(Guid packageId, string click = null)
        {
            // Opens the overview through the right-click menu item before its grid is read.
            Tray(MouseButtons.Right, "Přehled aplikací");
            return onTray(tray => {
                AgentMainControl control = (AgentMainControl)typeof(AgentTrayForm).GetField("mainApplicationControl", Any).GetValue(tray);
                GridView view = (GridView)typeof(AgentMainControl).GetField("gridViewPackages", Any).GetValue(control);
                control.DoRefresh(false);
                // The loop ends only when the focused package matches, so callers first wait until
                // the package is in the cache.
                for (int row = 0; control.FocusedPackage.PackageId != packageId; row++)
                    view.FocusedRowHandle = view.GetRowHandle(row);
                // The buttons are taken from the control's single flow panel; only an enabled
                // button with that caption can be clicked.
                Button[] buttons = control.Controls.OfType<FlowLayoutPanel>().Single().Controls.Cast<Button>().ToArray();
                if (click != null)
                    buttons.Single(b => b.Text == click && b.Enabled).PerformClick();
                // Read after any click: the state as the grid row formats it, then the buttons
                // that are enabled now, e.g. "K instalaci: Spustit, Nainstalovat, Aktualizace
                // aplikací".
                return new UserPackageGridRow(control.FocusedPackage).GetValue(UserPackagePropertyEnum.State) + ": "
                    + string.Join(", ", buttons.Where(b => b.Enabled).Select(b => b.Text));
            });
        }

        /// <summary>The messages of the GUI's log cache of that level (service events, balloons).</summary>
        public string[] Log(GuiLogCacheItem.Level level)
        {
            // Messages of one level, in the order the cache returns them.
            return GuiLogCache.Instance.GetItems().Where(i => i.Type == level).Select(i => i.Message).ToArray();
        }

        /// <summary>The session end as the system signals it; true when the GUI cancels it.</summary>
        public bool SessionEndCancelled()
        {
            // Calls Program's private handler for the system SessionEnding event with a logoff
            // reason; the handler's verdict is read back from Cancel.
            SessionEndingEventArgs e = new SessionEndingEventArgs(SessionEndReasons.Logoff);
            typeof(Program).GetMethod("SystemEvents_SessionEnding", Any).Invoke(null, new object[] { null, e });
            return e.Cancel;
        }

        /// <summary>The core information of the tray menu's advanced items: its current request line, then closed.</summary>
        public string CoreInformation()
        {
            return onTray(tray => {
                PopupMenu menu = (PopupMenu)typeof(AgentTrayForm).GetField("popupMenuTrayRight", Any).GetValue(tray);
                // The core information item is one of the advanced items, so they are made visible
                // first.
                PackageMenuController.SetAdvancedVisibility(menu, true);
                menu.Strip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Informace o jádře").PerformClick();
                string text = ((Label)typeof(ServiceStateForm).GetField("labelCurrent", Any).GetValue(ServiceStateForm.SingletonForm)).Text;
                // The form is a singleton; closing it after its label is read makes the next call
                // open it again.
                ServiceStateForm.SingletonForm.Close();
                return text;
            });
        }

        public void Exit()
        {
            // Application.Exit runs on the tray thread and ends the GUI's message loop, so the
            // thread running Main can finish before Dispose joins it.
            onTray<object>(tray => { Application.Exit(); return null; });
        }
    }

    /// <summary>
    /// The stand-in with the sample data and the user packages Calc, Broken (Office) and Word (Office\Text),
    /// the agent, and App.Client.exe (Program.Main) in an application domain whose config is the GUI's
    /// pointed at the agent.
    /// </summary>
    public sealed class GuiRun : IDisposable
    {
        /// <summary>
        /// Ids of Calc and Broken; userPackage builds the same ids from the numbers 11 and 12 (11
        /// with D12 gives 000000000011), so the two must match.
        /// </summary>
        public static readonly Guid CALC = new Guid("00000000-0000-4000-8000-000000000011"), BROKEN = new Guid("00000000-0000-4000-8000-000000000012");
        /// <summary>
        /// Data is a fresh sample data folder; Bin is the test's base folder, which also holds
        /// App.Client.exe and its config.
        /// </summary>
        public readonly string Data = AgentSite.Data(), Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly DeploymentServerHost Server;
        public readonly AgentSite Site;
        public readonly TrayGui Gui;
        /// <summary>
        /// The thread running App.Client.exe's Main, joined in Dispose after the GUI exits.
        /// </summary>
        private readonly Thread main;

        public GuiRun()
        {
            // The commands run through /bin/sh: Calc writes the user name to a file that its
            // uninstall removes, Broken sleeps three seconds and exits with 3, and Word does
            // nothing.
            userPackage(11, "Calc", "Office", "id -un &gt; %DEFAULT%/Calc/installed", "rm %DEFAULT%/Calc/installed");
            userPackage(12, "Broken", "Office", "sleep 3; exit 3", "true");
            userPackage(13, "Word", "Office\\Text", "true", "true");
            // The server starts before the agent, which is given its URL; waiting for the agent's
            // start message keeps the GUI from connecting too early, and the agent's output
            // becomes the failure message.
            Server = new DeploymentServerHost(Data);
            Site = new AgentSite(Server.Url);
            Assert.True(Site.Start().WaitFor("Jádro služby agenta bylo nastartováno."), Site.Agent.Output);

            string config = Path.Combine(Data, "App.Client.exe.config");
            // The GUI's config is copied with its default agent address replaced by this agent's
            // GUI URL, minus the trailing slash.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(Bin, "App.Client.exe.config")).Replace("tcp://127.0.0.1:8086/AgentService", Site.GuiUrl.TrimEnd('/')));
            // A separate domain lets App.Client.exe read that config and run Main next to the
            // test, sharing its base folder.
            AppDomain domain = AppDomain.CreateDomain("App.Client", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = config });
            main = new Thread(() => domain.ExecuteAssembly(Path.Combine(Bin, "App.Client.exe"))) { IsBackground = true };
            // The apartment state must be set before Start, and Windows Forms needs STA on the
            // thread that runs its forms.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // TrayGui is created inside the GUI's domain and used through a proxy, so its calls
            // see that domain's Program.Form and caches.
            Gui = (TrayGui)domain.CreateInstanceAndUnwrap(typeof(TrayGui).Assembly.FullName, typeof(TrayGui).FullName);
            Assert.True(AgentSite.Until(() => Gui.Connected), Site.Agent.Output);
        }

        private void userPackage(int number, string name, string category, string install, string uninstall)
        {
            string folder = Path.Combine(Data, "packages", name);
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            File.WriteAllText(Path.Combine(folder, "files", "readme.txt"), name);
            // Each package is a user package installed on demand, with one readme under files/;
            // its id ends in the number padded to twelve digits.
            File.WriteAllText(Path.Combine(folder, "package.xml"), $"<package id=\"00000000-0000-4000-8000-{number:D12}\" name=\"{name}\" category=\"{category}\" install_type=\"User\" system_install_type=\"Never\" user_install_type=\"OnDemand\">"
                + $"<version version=\"1\" destination_path=\"%DEFAULT%/{name}\" timeout=\"60\" restartRequired=\"false\" install_command=\"/bin/sh -c &quot;{install}&quot;\" uninstal_command=\"/bin/sh -c &quot;{uninstall}&quot;\" run_command=\"/bin/true\" /></package>");
        }

        public void Dispose()
        {
            // Shutdown runs in the reverse order of startup: first the GUI, whose thread gets up
            // to ten seconds, then the agent and the server, and last the folders they used.
            Gui.Exit();
            main.Join(10000);
            Site.Dispose();
            Server.Dispose();
            AgentSite.Delete(Data);
            AgentSite.Delete(Server.OutPath);
        }
    }

    /// <summary>
    /// Tests in the AgentGui collection never run in parallel; the fixture starts one GuiRun that
    /// all tests of the class share, so package states carry over between them.
    /// </summary>
    [Collection("AgentGui")]
    public class AgentGuiTests : IClassFixture<GuiRun>
    {
        private readonly GuiRun run;
        private readonly TrayGui gui;

        public AgentGuiTests(GuiRun run)
        {
            this.run = run;
            gui = run.Gui;
        }

        /// <summary>
        /// True when the server's recorded results for the package include one with that operation
        /// and exit code.
        /// </summary>
        private bool result(Guid packageId, string operation, int exitCode)
        {
            return AgentSite.Results(run.Server, packageId).Any(r => (string)r.Attribute("operation") == operation && (int)r.Attribute("exit_code") == exitCode);
        }

        [Fact]
        public void AppMenu_ShowsThePackagesByCategoryWithIcons_RunsTheClickedOneAndTheRemoteAdmin()
        {
            // Categories nest their subcategories before their packages, and the remote admin item
            // comes last; Until retries while the agent's packages arrive.
            string shown = "Office(Text(Word) Broken Calc) Samples(Notes Sample) Vzdálená správa";
            Assert.True(AgentSite.Until(() => gui.Tray(MouseButtons.Left) == shown), gui.Tray(MouseButtons.Left));
            // The same pixel that Tray reads from the glyph, taken from the Notes package's icon
            // file.
            int icon = new System.Drawing.Bitmap(Path.Combine(run.Data, "packages", "notes", "icon.png")).GetPixel(8, 8).ToArgb();

            // Not installed yet: the agent installs it, its commands run in this session, then the GUI launches it.
            Assert.Equal(shown + " " + icon, gui.Tray(MouseButtons.Left, "Samples", "Notes"));
            // The second launch is checked by counting two lines in this file, so each launch adds
            // a line.
            string launched = Path.Combine(run.Site["AppCache"], "notes", "launched.txt");
            Assert.True(AgentSite.Until(() => File.Exists(launched)), run.Site.Agent.Output);
            Assert.True(AgentSite.Until(() => result(AgentSite.NOTES, "InstallDemand", 0)));
            // The install ran as this user, because the file name carries the user name.
            Assert.True(File.Exists(Path.Combine(run.Site["AppCache"], "notes", "installed-" + Environment.UserName + ".txt")));
            // Installed: launched at once.
            gui.Tray(MouseButtons.Left, "Samples", "Notes");
            Assert.True(AgentSite.Until(() => File.ReadAllLines(launched).Length == 2));

            // A shell script named RemoteAdmin.exe under the bin folder is made executable;
            // clicking the remote admin item must start it, which touches a file. The folder is
            // deleted afterwards.
            string remoteAdmin = Path.Combine(run.Bin, "RemoteAdmin"), started = Path.Combine(run.Data, "remote-admin");
            Directory.CreateDirectory(remoteAdmin);
            File.WriteAllText(Path.Combine(remoteAdmin, "RemoteAdmin.exe"), "#!/bin/sh\ntouch " + started + "\n");
            Process.Start("chmod", "+x " + Path.Combine(remoteAdmin, "RemoteAdmin.exe")).WaitForExit();
            gui.Tray(MouseButtons.Left, "Vzdálená správa");
            Assert.True(AgentSite.Until(() => File.Exists(started)));
            Directory.Delete(remoteAdmin, true);
        }

        [Fact]
        public void Overview_InstallsReinstallsAndUninstallsThePackage()
        {
            // Calc's install command writes this file and its uninstall command removes it.
            string installed = Path.Combine(run.Site["AppCache"], "Calc", "installed");
            Assert.True(AgentSite.Until(() => gui.State(GuiRun.CALC) == UserPackageStateEnum.Available), run.Site.Agent.Output);
            // Returns the state shown right after the click, before the agent has acted.
            Assert.Equal("K instalaci: Spustit, Nainstalovat, Aktualizace aplikací", gui.Overview(GuiRun.CALC, "Nainstalovat"));
            Assert.True(AgentSite.Until(() => gui.State(GuiRun.CALC) == UserPackageStateEnum.IsInstalled), run.Site.Agent.Output);
            Assert.Equal("Nainstalováno: Spustit, Přeinstalovat, Odinstalovat, Aktualizace aplikací", gui.Overview(GuiRun.CALC));
            Assert.Equal(Environment.UserName, File.ReadAllText(installed).Trim());
            // The ping job brings the agent's events into the log cache.
            Assert.True(AgentSite.Until(() => gui.Log(GuiLogCacheItem.Level.Info).Contains("Instalace aplikace \"Calc\" byla dokončena.")));
            Assert.Contains("Zahajuji instalaci aplikace \"Calc\".", gui.Log(GuiLogCacheItem.Level.Info));

            gui.Overview(GuiRun.CALC, "Přeinstalovat");
            // A count of 3 waits until every result left by the install and the reinstall is on
            // the server.
            Assert.True(AgentSite.Until(() => result(GuiRun.CALC, "ReinstallDemand", 0) && AgentSite.Results(run.Server, GuiRun.CALC).Count == 3
                && gui.State(GuiRun.CALC) == UserPackageStateEnum.IsInstalled), run.Site.Agent.Output);

            gui.Overview(GuiRun.CALC, "Odinstalovat");
            Assert.True(AgentSite.Until(() => gui.State(GuiRun.CALC) == UserPackageStateEnum.Available && result(GuiRun.CALC, "UninstallDemand", 0)), run.Site.Agent.Output);
            Assert.False(File.Exists(installed));
        }

        [Fact]
        public void UserSessionCommand_BlocksTheSessionEndWhileItRuns_ItsExitCodeReachesTheServer()
        {
            Assert.True(AgentSite.Until(() => gui.State(GuiRun.BROKEN) == UserPackageStateEnum.Available), run.Site.Agent.Output);
            gui.Overview(GuiRun.BROKEN, "Nainstalovat");
            // While Broken's command sleeps in the user session, the GUI cancels a logoff; Until
            // retries until the command has started.
            Assert.True(AgentSite.Until(() => gui.SessionEndCancelled()), run.Site.Agent.Output);
            // Exit code 3 reaches the server and the install is marked failed; after the command
            // ends, a logoff is no longer cancelled.
            Assert.True(AgentSite.Until(() => result(GuiRun.BROKEN, "InstallDemand", 3)), run.Site.Agent.Output);
            Assert.True(AgentSite.Until(() => gui.State(GuiRun.BROKEN) == UserPackageStateEnum.InstallationFailed));
            Assert.True(AgentSite.Until(() => !gui.SessionEndCancelled()));
            // The agent keeps the ended request, with the state None: nothing runs.
            Assert.Equal("Žádný požadavek se neprovádí.", gui.CoreInformation());
        }
    }
}
