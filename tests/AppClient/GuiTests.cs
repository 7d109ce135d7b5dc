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
using Microsoft.Win32;
using Xunit;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Client;
using ZalleTor.App.Client.Applications;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Runtime.ServiceState;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Files;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Packages.Dependencies;
using ZalleTor.App.CoreAPI.Packages.Installations;
using ZalleTor.App.CoreAPI.Runtime;
using ZalleTor.App.CoreAPI.Variables;
using Package = ZalleTor.App.Base.Package.Package;

namespace ZalleTor.Tests.AppClient
{
    /// <summary>
    /// The tray GUI (G1-G3, G6, G9) through its own classes; the agent's answers come from FakeAgent in place of
    /// the Remoting provider (AgentGuiTests run the application jobs against a real agent). Windows Forms under
    /// Mono need an X display (DISPLAY, e.g. Xvfb).
    /// </summary>
    public class GuiTests
    {
        private static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private readonly FakeAgent agent = new FakeAgent();

        public GuiTests()
        {
            typeof(ServiceProvider).GetField("activeProvider", Any).SetValue(null, agent);
            if (Notifier.Instance != null)
                Notifier.Instance.Init(new NotifyIcon());
            AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.Connected;
        }

        private static UserPackage Pkg(string name, string category, UserPackageStateEnum state)
        {
            Guid id = Guid.NewGuid();
            Package package = new Package { Id = id, Name = name, Category = category, ActualVersion = new PackageVersion { PackageId = id, InstallCommand = "setup.exe" } };
            return new UserPackage(new ActualPackageState { Package = package, InstallStructure = new InstallStructure(id) }) { State = state };
        }

        private static List<string> Log(GuiLogCacheItem.Level level)
        {
            return GuiLogCache.Instance.GetItems().Where(i => i.Type == level).Select(i => i.Message).ToList();
        }

        [Fact]
        public void PingJob_LogsServiceEvents_AndBlocksSessionEndWhileInstallRuns()
        {
            UserPackage sample = Pkg("Sample", null, UserPackageStateEnum.IsInstalled);
            agent.Packages.Add(sample);
            agent.Events.Add(new ServiceLogCacheItem(sample.PackageId, ServiceEventEnum.InstallationStart, null, false, false, false));
            agent.Events.Add(new ServiceLogCacheItem(sample.PackageId, ServiceEventEnum.UnInstallationError, "disk", false, false, false));
            agent.Events.Add(new ServiceLogCacheItem(Guid.Empty, ServiceEventEnum.ApplicationListRefreshError, null, true, false, false));
            agent.Queue = new InstallQueueInfo { CurrentState = InstallRequestProgressEnum.Running };
            AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.ServiceDisconnectedFromServer;

            new PingJob().Run();

            Assert.Equal(ConnectionStateEnum.Connected, AgentGuiRuntime.Instance.ConnectionState);
            Assert.Equal("Sample", PackageCache.GetPackageName(sample.PackageId));
            Assert.Contains("Zahajuji instalaci aplikace \"Sample\".", Log(GuiLogCacheItem.Level.Info));
            Assert.Contains("Předčasně ukončuji odinstalaci aplikace \"Sample\", z důvodu: \"disk\".", Log(GuiLogCacheItem.Level.Error));
            Assert.Contains(Log(GuiLogCacheItem.Level.Warning), m => m.StartsWith("Během aktualizace seznamu aplikací došlo k chybě."));
            Assert.True(PingJob.BlockShutDown);

            MethodInfo sessionEnding = typeof(Program).GetMethod("SystemEvents_SessionEnding", Any);
            SessionEndingEventArgs e = new SessionEndingEventArgs(SessionEndReasons.SystemShutdown);
            sessionEnding.Invoke(null, new object[] { null, e });
            Assert.True(e.Cancel);

            agent.Queue.CurrentState = InstallRequestProgressEnum.Ended;
            new PingJob().Run();
            e = new SessionEndingEventArgs(SessionEndReasons.Logoff);
            sessionEnding.Invoke(null, new object[] { null, e });
            Assert.False(e.Cancel);
        }

        [Fact]
        public void TrayMenu_WithAgentDown_OpensTheFormsAndReportsWhatFails()
        {
            AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.DisconnectedFromService;
            WithTray(tray => {
                Assert.Equal(new Size(16, 16), AgentGuiRuntime.IconViaConnected.Size);
                typeof(AgentTrayForm).GetField("lastServiceName", Any).SetValue(tray, "AgentService");
                PopupMenu menu = (PopupMenu)typeof(AgentTrayForm).GetField("popupMenuTrayRight", Any).GetValue(tray);
                PackageMenuController.SetAdvancedVisibility(menu, true);
                menu.ShowPopup(Point.Empty);
                Action<string> click = caption => menu.Strip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == caption).PerformClick();

                click("O aplikaci");
                click("Informace o jádře");
                click("Historie akcí");
                click("Aktualizace aplikací");
                click("Připojit");
                click("Zastavení služby");
                menu.Strip.Close();

                Assert.NotNull(AboutForm.runningForm);
                Assert.NotNull(ServiceStateForm.SingletonForm);
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is LogViewForm);
                Assert.Contains("Aktualizaci seznamu aplikací není možné spustit.", Log(GuiLogCacheItem.Level.Warning));
                Assert.Contains("Nepodařilo se připojit ke službě agenta!", Log(GuiLogCacheItem.Level.Warning));
                Assert.Contains(Log(GuiLogCacheItem.Level.Error), m => m.StartsWith("Došlo k chybě při spuštění jádra agenta"));
                // The agent keeps its last request after it ends, with the state None: nothing runs.
                agent.Queue = new InstallQueueInfo { CurrentRequest = new InstallationRequest() };
                AgentGuiRuntime.Instance.ConnectionState = ConnectionStateEnum.Connected;
                typeof(ServiceStateForm).GetMethod("doRefresh", Any).Invoke(ServiceStateForm.SingletonForm, null);
                Assert.Equal("Žádný požadavek se neprovádí.", ((Label)typeof(ServiceStateForm).GetField("labelCurrent", Any).GetValue(ServiceStateForm.SingletonForm)).Text);
                AboutForm.runningForm.Close();
                ServiceStateForm.SingletonForm.Close();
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
                IntPtr handle = tray.Handle;
                action(tray);
            }
            finally
            {
                AgentGuiRuntime.Instance.Startup.Stop(false);
                typeof(AgentGuiRuntime).GetField("ConnectedChanged", Any).SetValue(AgentGuiRuntime.Instance, null);
                typeof(PackageCache).GetField("PackageListActualizedEvent", Any).SetValue(PackageCache.Instance, null);
            }
        }

        [Fact]
        public void Start_WithoutAgent_CleansUpAndGoesOffline_ThenKillEndsBothInstances()
        {
            string dir = GuiCopy();
            File.WriteAllText(Path.Combine(dir, "Localization", "old.xml.$delete$1"), "");
            Process first = StartGui(dir, ""), second = null;
            try
            {
                Assert.True(WaitLog(dir, "AgentGuiStartup.Start() hotovo, result = False", 1), "first start");
                second = StartGui(dir, "");
                Assert.True(WaitLog(dir, "AgentGuiStartup.Start() hotovo, result = False", 2), "second start");
                string log = ReadLog(dir);
                Assert.Contains("nalezeno 1 českých textů pro lokalizaci", log);
                Assert.Contains("new = DisconnectedFromService", log);
                Assert.False(File.Exists(Path.Combine(dir, "Localization", "old.xml.$delete$1")));

                Process kill = StartGui(dir, "/kill");
                Assert.True(kill.WaitForExit(30000));
                Assert.True(first.WaitForExit(10000) && second.WaitForExit(10000), "both ended");
            }
            finally
            {
                foreach (Process p in new[] { first, second })
                    if (p != null && !p.HasExited)
                        p.Kill();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>bin/AppClient copied to a new folder, pointed at a port where no agent listens, logging at DEBUG.</summary>
        private static string GuiCopy()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "App.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string source = Path.Combine(root, "bin", "AppClient"), dir = Path.Combine(Path.GetTempPath(), "appclient-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Logs/")))
            {
                string target = Path.Combine(dir, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(dir, "App.Client.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8086", "127.0.0.1:8099").Replace("<level value=\"INFO\" />", "<level value=\"DEBUG\" />"));
            return dir;
        }

        private static Process StartGui(string dir, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "App.Client.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static string ReadLog(string dir)
        {
            string path = Path.Combine(dir, "Logs", "App.Client.log");
            if (!File.Exists(path))
                return "";
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        private static bool WaitLog(string dir, string text, int count)
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                if (ReadLog(dir).Split(new[] { text }, StringSplitOptions.None).Length > count)
                    return true;
            return false;
        }
    }

    /// <summary>The agent's side of IServiceFactory as the tests need it; other calls answer nothing.</summary>
    internal class FakeAgent : IServiceFactory
    {
        public readonly List<UserPackage> Packages = new List<UserPackage>();
        public readonly List<ServiceLogCacheItem> Events = new List<ServiceLogCacheItem>();
        public InstallQueueInfo Queue;

        public ServiceInfo Ping(Guid agentGuiId) { return new ServiceInfo { IsFullyConnected = true }; }
        public Version GetVersion() { return AgentGuiRuntime.Version; }
        public string GetLogsDirectory() { return null; }
        public bool LoginAgentGui(Guid agentGuiId, UserInfo userInfo, ClientVariables variables) { return true; }
        public void LogoutAgentGui(Guid agentGuiId) { }

        public ApplicationStateEnum InstallApplication(Guid agentGuiId, Guid packageId, bool reinstall, bool uninstall, out PackageDependenciesInfo dependencies)
        {
            dependencies = null;
            return ApplicationStateEnum.Licensed;
        }

        public void InstallObsoletePackage(Guid agentGuiId, Guid packageId) { }

        public ApplicationStateEnum GetApplicationLaunchInfo(Guid agentGuiId, Guid packageId, out ApplicationLaunchInfo launchInfo, out PackageDependenciesInfo dependencies)
        {
            launchInfo = null;
            dependencies = null;
            return ApplicationStateEnum.Ready;
        }

        public bool GetApplicationsToRun(Guid agentGuiId, out List<ApplicationLaunchInfo> applications) { applications = null; return false; }
        public List<UserPackage> GetUserPackages(Guid agentGuiId) { return new List<UserPackage>(Packages); }
        public UserPackage GetUserPackage(Guid agentGuiId, Guid packageId) { return Packages.Find(p => p.PackageId == packageId); }
        public void RefreshAll(Guid agentGuiId) { }
        public string GetPackageName(Guid agentGuidId, Guid packageId) { return null; }
        public void KillProcessTree(Guid agentGuiId, int processId) { }
        public bool GetProcessToRun(Guid agentGuiId, out AgentProcess agentProcess) { agentProcess = null; return false; }
        public void CommitPickup(Guid agentGuiId, Guid agentProcessId) { }
        public void SaveProcessResult(Guid agentGuiId, Guid agentProcessId, int? exitCode, string errorMessage) { }
        public ServiceProperties GetServiceProperties() { return new ServiceProperties(); }
        public bool TryConnectToServer() { return true; }

        public List<ServiceLogCacheItem> GetUserLogList(Guid agentGuiId)
        {
            List<ServiceLogCacheItem> result = new List<ServiceLogCacheItem>(Events);
            Events.Clear();
            return result;
        }

        public void ProcessDependencies(Guid agentGuiId, PackageDependenciesInfo definition, bool doLaunch) { }
        public InstallQueueInfo GetInstallQueueInfo(Guid agentId) { return Queue; }
        public List<DownloadedFileDto> GetDownloadHistory(Guid agentId) { return new List<DownloadedFileDto>(); }
        public string GetServiceDebugInfo() { return ""; }
    }
}
