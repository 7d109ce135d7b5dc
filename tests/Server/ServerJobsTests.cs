// Tests of the agent's server jobs: the agent, a copy of bin/AppCore in a temp folder, runs
// as its own process against the deployment server stand-in, each on a free loopback port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Variables;
using ZalleTor.Tests.AppCore;
using ZalleTor.Tests.DeploymentServer;
using ZalleTor.U7.UpdateAPI;
using ClientProcess = ZalleTor.App.CoreAPI.Packages.Installations.AgentProcess;

namespace ZalleTor.Tests.Server
{
    /// <summary>
    /// Test helper: a copy of the built agent (bin/AppCore, files only) in a new temp folder beside
    /// an AppClient folder, its config pointed at a server and a free GUI port; each setting
    /// "element attribute value" goes on that element of serviceConfiguration. Also the data and
    /// result helpers of these tests.
    /// </summary>
    public sealed class AgentSite : IDisposable
    {
        public static readonly Guid SAMPLE = new Guid("1a0d1700-0000-4000-8000-000000000001"), NOTES = new Guid("5e7a0c00-0000-4000-8000-000000000002");
        public readonly string Root, Folder, GuiUrl;
        /// <summary>
        /// Set by Start and null until then; Dispose allows for the null.
        /// </summary>
        public AgentProcess Agent;

        public AgentSite(string serverUrl, params string[] settings)
        {
            // Layout: Root/AppCore holds the agent, and Root/AppClient stays empty beside it.
            Root = Temp("agent");
            Folder = Path.Combine(Root, "AppCore");
            Directory.CreateDirectory(Path.Combine(Root, "AppClient"));
            Directory.CreateDirectory(Folder);
            // Copies only the top-level .dll, .exe and .config files; subfolders are not copied.
            foreach (string file in Directory.GetFiles(Path.Combine(DeploymentServerHost.RepositoryRoot(), "bin", "AppCore")))
                if (file.EndsWith(".dll") || file.EndsWith(".exe") || file.EndsWith(".config"))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Free port for the agent's GUI channel, written into the copied config below.
            int port = FreePort();
            GuiUrl = "tcp://127.0.0.1:" + port + "/AgentService/";
            string config = Path.Combine(Folder, "App.Core.exe.config");
            XDocument doc = XDocument.Load(config);
            // Single throws unless the config has exactly one add element with key ServerUrl, and
            // likewise exactly one channel element, so a config with a different shape fails here.
            doc.Descendants("add").Single(e => (string)e.Attribute("key") == "ServerUrl").SetAttributeValue("value", serverUrl);
            doc.Descendants("channel").Single().SetAttributeValue("port", port);
            // Each setting is split on spaces into element, attribute and value. For example,
            // "download defaultBlockSize 4096" sets defaultBlockSize="4096" on
            // serviceConfiguration/download, so a value cannot contain a space.
            foreach (string[] setting in settings.Select(s => s.Split(' ')))
                doc.Root.Element("serviceConfiguration").Element(setting[0]).SetAttributeValue(setting[1], setting[2]);
            doc.Save(config);
        }

        public AgentProcess Start()
        {
            // Starts the agent in console mode in the site's AppCore folder and keeps the process
            // in Agent for Dispose.
            return Agent = new AgentProcess("mono", "App.Core.exe /console", Folder);
        }

        /// <summary>
        /// Indexer that resolves a path relative to the agent folder, such as
        /// site["Logs/App.Core.log"].
        /// </summary>
        public string this[string relativePath] => Path.Combine(Folder, relativePath);

        /// <summary>
        /// GUI factory proxy for this site's port. It returns only after the agent has answered.
        /// </summary>
        public IServiceFactory Gui() => AgentProcess.Gui(GuiUrl + "ServiceFactory.rem");

        /// <summary>A GUI client of the user, logged in.</summary>
        public Guid Login(string user)
        {
            Guid client = Guid.NewGuid();
            // LoginAgentGui must return true for a new client id.
            Assert.True(Gui().LoginAgentGui(client, new UserInfo(user), new ClientVariables()));
            return client;
        }

        public static string Temp(string name)
        {
            // A unique folder under the system temp folder, created at once.
            string path = Path.Combine(Path.GetTempPath(), "server-jobs-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            // The OS picks a free loopback port, which is released before the method returns so
            // the caller can bind it later.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A copy of the stand-in's sample data.</summary>
        public static string Data()
        {
            string source = Path.Combine(DeploymentServerHost.RepositoryRoot(), "stubs", "DeploymentServer", "data"), data = Temp("data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/out/")))
            {
                // The remainder after source.Length keeps its leading separator, so appending it
                // to data keeps the file's relative path.
                string copy = data + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return data;
        }

        /// <summary>
        /// Adds a system package (id from its number) that installs automatically into
        /// %DEFAULT%/name; files are "name=content" pairs, check.sh one of them names the check script.
        /// </summary>
        public static Guid Package(string data, int number, string name, string install, string uninstall, params string[] files)
        {
            // The number, padded to 12 digits, forms the last group of the id; for example, number
            // 3 gives 00000000-0000-4000-8000-000000000003.
            Guid id = new Guid("00000000-0000-4000-8000-" + number.ToString("D12"));
            // The checkScriptFileName attribute is added only when one of the file entries starts
            // with check.sh=.
            string folder = Path.Combine(data, "packages", name), check = files.Any(f => f.StartsWith("check.sh=")) ? " checkScriptFileName=\"check.sh\"" : "";
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            // The install and uninstall commands are placed into XML attributes exactly as given,
            // so callers pass them already escaped, as with &quot; and &gt;.
            File.WriteAllText(Path.Combine(folder, "package.xml"), $"<package id=\"{id}\" name=\"{name}\" install_type=\"System\" system_install_type=\"Automatically\" user_install_type=\"Never\"{check}>"
                + $"<version version=\"1\" destination_path=\"%DEFAULT%/{name}\" timeout=\"60\" install_command=\"{install}\" uninstal_command=\"{uninstall}\" /></package>");
            // Each entry is split at its first '=' only, so the content may itself contain '='.
            // check.sh and .xml entries go into the package folder, and all other entries go into
            // files/.
            foreach (string[] file in files.Select(f => f.Split(new[] { '=' }, 2)))
                File.WriteAllText(Path.Combine(folder, file[0] == "check.sh" || file[0].EndsWith(".xml") ? "" : "files", file[0]), file[1]);
            return id;
        }

        /// <summary>Install results the stand-in recorded for the package.</summary>
        public static List<XElement> Results(DeploymentServerHost server, Guid packageId)
        {
            // Returns an empty list while no results folder exists. Otherwise it returns every
            // result file that parses as XML and carries this package_id, ordered by time with the
            // oldest first.
            string folder = Path.Combine(server.OutPath, "results");
            // A file still being written is skipped.
            return !Directory.Exists(folder) ? new List<XElement>() : Directory.GetFiles(folder).Select(f => { try { return XElement.Load(f); } catch (Exception) { return null; } })
                .Where(r => r != null && (Guid)r.Attribute("package_id") == packageId).OrderBy(r => (DateTime)r.Attribute("time")).ToList();
        }

        /// <summary>Waits until the condition holds, at most the given seconds.</summary>
        public static bool Until(Func<bool> condition, int seconds = 30)
        {
            // On each turn the condition is checked before the deadline, with 200 ms of sleep
            // between turns.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(200))
                if (DateTime.UtcNow > end)
                    return false;
            return true;
        }

        public static void Delete(string folder)
        {
            // An IOException, for example from a file still in use, is ignored, and the folder is
            // then left behind.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        public void Dispose()
        {
            // Kills the agent first, so its files are no longer in use when its folder is deleted.
            Agent?.Dispose();
            Delete(Root);
        }
    }

    /// <summary>
    /// One agent run against the sample data, with a server version other than the agent's and
    /// test packages: a timed one, one whose check script reports it installed, one whose install
    /// command fails, one to uninstall and a big one whose file changes while it downloads.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        /// <summary>
        /// Each AgentRun works on its own copy of the sample data, which the constructor changes.
        /// </summary>
        public readonly string Data = AgentSite.Data();
        public readonly Guid Timed, Present, Broken, Removable, Big;
        public readonly DeploymentServerHost Server;
        public readonly AgentSite Site;

        public AgentRun()
        {
            // A server version of 0.9 differs from the agent's version, which leads to the
            // self-update that SelfUpdate checks.
            File.WriteAllText(Path.Combine(Data, "version.txt"), "0.9");
            // Local time 15 s ahead, in the schedule's format, so the timed package's first
            // planned run falls after the agent has started.
            string start = DateTime.Now.AddSeconds(15).ToString("yyyy-MM-ddTHH:mm:ss");
            // Each run of the timed package's command appends a line to runs. The timing test
            // therefore counts at least two lines: one from the automatic install and one from a
            // timed run.
            Timed = AgentSite.Package(Data, 1, "timed", "/bin/sh -c &quot;date &gt;&gt; %DEFAULT%/timed/runs&quot;", "", "run=",
                $"schedules.xml=<ArrayOfScheduleDefinition><ScheduleDefinition><IntervalStart>{start}</IntervalStart><ScheduleType>Minutly</ScheduleType></ScheduleDefinition></ArrayOfScheduleDefinition>");
            // Present's check script exits with 1, which the install test expects to mean already
            // installed, so its command must never run.
            Present = AgentSite.Package(Data, 2, "present", "/bin/sh -c &quot;date &gt; %DEFAULT%/present/installed&quot;", "", "run=", "check.sh=#!/bin/sh\nexit 1\n");
            // Broken's check script exits with 0, so the install goes ahead, and the install
            // command then exits with 3.
            Broken = AgentSite.Package(Data, 3, "broken", "/bin/sh -c &quot;exit 3&quot;", "", "run=", "check.sh=#!/bin/sh\nexit 0\n");
            // Removable's install writes a marker file and its uninstall removes it, so a 0 exit
            // code from the uninstall means the marker was present.
            Removable = AgentSite.Package(Data, 4, "removable", "/bin/sh -c &quot;date &gt; %DEFAULT%/removable/installed&quot;", "/bin/sh -c &quot;rm %DEFAULT%/removable/installed&quot;", "run=");
            Big = AgentSite.Package(Data, 5, "big", "/bin/true", "", "big.bin=");
            string big = Path.Combine(Data, "packages", "big", "files", "big.bin");
            // 8 << 20 bytes, that is 8 MiB, of a repeating pattern. With 4096-byte blocks this
            // gives 2048 blocks, a long enough download for the touch below to land while it is
            // still running.
            File.WriteAllBytes(big, Enumerable.Range(0, 8 << 20).Select(i => (byte)(i * 7 % 251)).ToArray());
            Server = new DeploymentServerHost(Data);
            // Credentials among the server address's options stay out of the agent's log.
            Site = new AgentSite(Server.Url + ";username=agent;password=secret", "packageQuery differentialQueryPeriod 2", "download defaultBlockSize 4096");
            // The big file is touched once its first download has started.
            new Thread(() =>
            {
                if (AgentSite.Until(() => { lock (Server.Output) return Server.Output.Any(l => l.Contains("StartDownload") && l.Contains("big.bin")); }, 90))
                    File.SetLastWriteTimeUtc(big, DateTime.UtcNow);
            }) { IsBackground = true }.Start();
            // Started after the watcher thread, so the watcher is already running when the first
            // download begins.
            Site.Start();
        }

        public void Dispose()
        {
            // Disposes the agent first, then the server, then deletes the data and output folders.
            Site.Dispose();
            Server.Dispose();
            AgentSite.Delete(Data);
            AgentSite.Delete(Server.OutPath);
        }
    }

    [Collection("ServerJobs")]
    public class ServerJobsTests : IClassFixture<AgentRun>
    {
        private readonly AgentRun run;
        private readonly AgentSite site;
        private readonly DeploymentServerHost server;

        public ServerJobsTests(AgentRun run)
        {
            this.run = run;
            site = run.Site;
            server = run.Server;
        }

        /// <summary>
        /// Reads the results again on each call, since the agent keeps reporting while the tests
        /// run.
        /// </summary>
        private List<XElement> results(Guid packageId) => AgentSite.Results(server, packageId);

        private bool logged(string text)
        {
            lock (server.Output)
                return server.Output.Any(l => l.Contains(text));
        }

        [Fact]
        public void Registration_StoresTheServersIdAndUsesItsToken()
        {
            Assert.True(AgentSite.Until(() => logged("QueryPackages from agent")), site.Agent.Output);
            Guid agentId = new Guid(XElement.Load(site["registration.xml"]).Element("registration_id").Value);
            XElement registration = XElement.Load(Path.Combine(server.OutPath, "registrations", agentId + ".xml"));
            Assert.Equal(Environment.MachineName, (string)registration.Attribute("computer"), StringComparer.OrdinalIgnoreCase);
            Assert.True(logged("QueryPackages from agent " + agentId));
            // The password given among the server URL's options must not appear in the agent's log
            // file.
            Assert.DoesNotContain("secret", File.ReadAllText(site["Logs/App.Core.log"]));
        }

        [Fact]
        public void Sync_QueriesSystemAndUserPackagesAndKeepsIconsCheckScriptsAndRegistry()
        {
            // Waits for the registry index before checking what the sync stored.
            Assert.True(AgentSite.Until(() => File.Exists(site["Registry/index.xml"])), site.Agent.Output);
            string sample = Path.Combine(run.Data, "packages", "sample");
            // Icon and check script are stored under the package id in N format, that is 32 hex
            // digits, keeping their extension, and both must match the server's files byte for
            // byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(sample, "icon.png")), File.ReadAllBytes(site["DownloadIcons/" + AgentSite.SAMPLE.ToString("N") + ".png"]));
            Assert.Equal(File.ReadAllText(Path.Combine(sample, "check.sh")), File.ReadAllText(site["CheckScripts/" + AgentSite.SAMPLE.ToString("N") + ".sh"]));

            // After a GUI user logs in, the next query must report 1 users, and that user's
            // packages must then include NOTES and SAMPLE.
            Guid client = site.Login("sync-user");
            Assert.True(AgentSite.Until(() => logged("1 users")));
            Assert.True(AgentSite.Until(() => site.Gui().GetUserPackages(client).Any(p => p.PackageId == AgentSite.NOTES)));
            Assert.Contains(site.Gui().GetUserPackages(client), p => p.PackageId == AgentSite.SAMPLE);
        }

        [Fact]
        public void Download_WritesTheFilesInBlocksAfterTheFreeSpaceTest()
        {
            // Any install result for SAMPLE shows that its download has finished.
            Assert.True(AgentSite.Until(() => results(AgentSite.SAMPLE).Any()), site.Agent.Output);
            foreach (string name in new[] { "install.sh", "readme.txt" })
                Assert.Equal(File.ReadAllText(Path.Combine(run.Data, "packages", "sample", "files", name)), File.ReadAllText(site["AppCache/sample/" + name]));
            string log = File.ReadAllText(site["Logs/App.Core.log"]);
            // The log must report the free-space test on / for SAMPLE with result True, and a
            // free-space figure that starts with a non-zero digit.
            Assert.Matches("disku \"/\" před stažením dat balíčku ID: \"" + AgentSite.SAMPLE + "\" do cesty: \"[^\"]*\" s výsledkem: True", log);
            Assert.Matches("Volné místo na disku \"/\": [1-9]", log);
        }

        [Fact]
        public void Download_OfAFileChangedOnTheServerStopsAndInstallsTheNewDefinitionLater()
        {
            // Waits up to 60 s for a completed install of Big. The first result is the failed one
            // from the download that the touch interrupted, with the error about changed data. The
            // cached file must then equal the server's file.
            Assert.True(AgentSite.Until(() => results(run.Big).Any(r => (bool)r.Attribute("completed")), 60), site.Agent.Output);
            XElement first = results(run.Big).First();
            Assert.False((bool)first.Attribute("completed"));
            Assert.Contains("došlo k aktualizaci instalačních dat", first.Element("error").Value);
            Assert.Equal(File.ReadAllBytes(Path.Combine(run.Data, "packages", "big", "files", "big.bin")), File.ReadAllBytes(site["AppCache/big/big.bin"]));
        }

        [Fact]
        public void Install_RunsTheCommandAndReportsTheResult()
        {
            Assert.True(AgentSite.Until(() => results(AgentSite.SAMPLE).Any()), site.Agent.Output);
            XElement result = results(AgentSite.SAMPLE).First();
            // Expects operation InstallAutomatic, exit code 0 and completed. installed.txt in the
            // cache shows that the install command ran.
            Assert.Equal("InstallAutomatic", (string)result.Attribute("operation"));
            Assert.Equal(0, (int)result.Attribute("exit_code"));
            Assert.True((bool)result.Attribute("completed"));
            Assert.True(File.Exists(site["AppCache/sample/installed.txt"]));
            // The registry item file checked here must record the item as Installed.
            Assert.Contains("item_state=\"Installed\"", File.ReadAllText(site["Registry/d41d8cd98f00b204e9800998ecf8427e.xml"]));
        }

        [Fact]
        public void Install_CheckScriptReportingInstalledSkipsTheCommand_FailingCommandIsReported()
        {
            Assert.True(AgentSite.Until(() => results(run.Present).Any() && results(run.Broken).Any()), site.Agent.Output);
            Assert.True((bool)results(run.Present).First().Attribute("completed"));
            // Present counts as completed although its command never ran: the file the command
            // would write is absent.
            Assert.False(File.Exists(site["AppCache/present/installed"]));

            XElement broken = results(run.Broken).First();
            // Broken's exit code 3 is reported, and the result is marked not completed.
            Assert.Equal(3, (int)broken.Attribute("exit_code"));
            Assert.False((bool)broken.Attribute("completed"));
        }

        [Fact]
        public void Uninstall_AskedByTheGuiRunsTheUninstallCommand()
        {
            // Waits for the marker from the automatic install before the uninstall is requested.
            Assert.True(AgentSite.Until(() => File.Exists(site["AppCache/removable/installed"])), site.Agent.Output);
            Guid client = site.Login("uninstall-user");
            // Repeats the GUI request until the agent accepts it and answers Installing.
            Assert.True(AgentSite.Until(() => site.Gui().InstallApplication(client, run.Removable, false, true, out _) == ApplicationStateEnum.Installing));
            Assert.True(AgentSite.Until(() => results(run.Removable).Any(r => (bool)r.Attribute("uninstall"))), site.Agent.Output);
            // rm ends with 0 only when it removed the file the install command wrote.
            XElement result = results(run.Removable).First(r => (bool)r.Attribute("uninstall"));
            // Expects operation UninstallDemand, exit code 0 and completed.
            Assert.Equal("UninstallDemand", (string)result.Attribute("operation"));
            Assert.Equal(0, (int)result.Attribute("exit_code"));
            Assert.True((bool)result.Attribute("completed"));
        }

        [Fact]
        public void Timing_RunsThePackageWhenDue()
        {
            // Waits up to 90 s for a result with operation InstallTimed. The first result is still
            // the automatic install, and runs must then hold at least 2 lines.
            Assert.True(AgentSite.Until(() => results(run.Timed).Any(r => (string)r.Attribute("operation") == "InstallTimed"), 90), site.Agent.Output);
            Assert.Equal("InstallAutomatic", (string)results(run.Timed).First().Attribute("operation"));
            Assert.True(File.ReadAllLines(site["AppCache/timed/runs"]).Length >= 2);
        }

        [Fact]
        public void IAudit_UploadsTheAuditFileAfterTheAuditPackageInstalls()
        {
            string uploaded = Path.Combine(server.OutPath, "iaudit", Environment.MachineName + ".txt");
            Assert.True(AgentSite.Until(() => File.Exists(uploaded)), site.Agent.Output);
            Assert.Contains("Linux", File.ReadAllText(uploaded));
            Assert.False(File.Exists(site["AppCache/sample/" + Environment.MachineName + ".txt"]));
        }

        [Fact]
        public void SelfUpdate_DownloadsTheUpdateAndRunsItsCommand()
        {
            // Waits for updated.txt in the Update folder, then checks that the stored updater
            // equals the server's file.
            Assert.True(AgentSite.Until(() => File.Exists(site["Update/updated.txt"])), site.Agent.Output);
            Assert.Equal(File.ReadAllText(Path.Combine(run.Data, "updates", "agent", "files", "Support.App.Updater.exe")), File.ReadAllText(site["Update/Support.App.Updater.exe"]));
        }

        [Fact]
        public void ClientUpdate_DownloadsAndActualizesTheClientFolder()
        {
            // A U7 folder beside the agent, with an empty U7.exe as the client to update.
            string client = Directory.CreateDirectory(Path.Combine(site.Root, "U7")).FullName;
            File.WriteAllText(Path.Combine(client, "U7.exe"), "");
            // Called for its side effects only: it registers the client channel and waits until
            // the agent's GUI port answers, before the updater proxy is used.
            site.Gui();
            IU7ClientUpdater updater = (IU7ClientUpdater)Activator.GetObject(typeof(IU7ClientUpdater), site.GuiUrl + "U7ClientUpdateFactory.rem");
            Assert.True(updater.Ping());
            // The fixed Guid must match the client update in the sample data. If the call fails,
            // its out message becomes the assert text.
            Assert.True(updater.TryUpdateClient(new Guid("7f812f82-e8d7-4159-88f9-8bf7c5618950"), Path.Combine(client, "U7.exe"), out string message), message);
            // The update's file must arrive in the client folder unchanged.
            Assert.Equal(File.ReadAllText(Path.Combine(run.Data, "updates", "client", "files", "u7-client-update.txt")), File.ReadAllText(Path.Combine(client, "u7-client-update.txt")));
        }

        [Fact]
        public void GuiSession_LogsInPingsAndLogsOut()
        {
            IServiceFactory gui = site.Gui();
            Guid client = site.Login("session-user");
            // A second login with the same client id fails, and so does a login as
            // UserInfo.System.
            Assert.False(gui.LoginAgentGui(client, new UserInfo("session-user"), new ClientVariables()));
            Assert.False(gui.LoginAgentGui(Guid.NewGuid(), UserInfo.System, new ClientVariables()));
            Assert.NotNull(gui.Ping(client));
            gui.LogoutAgentGui(client);
            // After logout the client id is no longer known, and Ping throws.
            Assert.ThrowsAny<Exception>(() => gui.Ping(client));
        }

        [Fact]
        public void Launch_AnswersForSystemAndUserPackages()
        {
            Assert.True(AgentSite.Until(() => results(AgentSite.SAMPLE).Any()), site.Agent.Output);
            IServiceFactory gui = site.Gui();
            Guid client = site.Login("launch-user");
            Assert.True(AgentSite.Until(() => gui.GetUserPackages(client).Any(p => p.PackageId == AgentSite.NOTES)));

            // SAMPLE is Ready at once, and its launch command reads readme.txt from the cache
            // through a quoted path.
            Assert.Equal(ApplicationStateEnum.Ready, gui.GetApplicationLaunchInfo(client, AgentSite.SAMPLE, out ApplicationLaunchInfo sample, out _));
            Assert.Equal($"/bin/cat \"{site["AppCache"]}/sample/readme.txt\"", sample.Command);

            // The user package installs first, its check script and command handed to this GUI.
            Assert.Equal(ApplicationStateEnum.Installing, gui.GetApplicationLaunchInfo(client, AgentSite.NOTES, out _, out _));
            // The GUI runs two processes in order, the check script and then install.sh. For each,
            // it polls GetProcessToRun, confirms the pickup and reports exit code 0.
            foreach (string command in new[] { "CheckScripts/" + AgentSite.NOTES.ToString("N") + ".sh", "AppCache/notes/install.sh" })
            {
                ClientProcess process = null;
                Assert.True(AgentSite.Until(() => gui.GetProcessToRun(client, out process)), site.Agent.Output);
                Assert.Contains(site[command], process.Command);
                gui.CommitPickup(client, process.Id);
                gui.SaveProcessResult(client, process.Id, 0, null);
            }
            List<ApplicationLaunchInfo> launches = null;
            // NOTES must then be the only application to launch, and its command runs run.sh
            // through /bin/sh.
            Assert.True(AgentSite.Until(() => gui.GetApplicationsToRun(client, out launches)), site.Agent.Output);
            Assert.Equal(AgentSite.NOTES, launches.Single().PackageId);
            Assert.Equal($"/bin/sh \"{site["AppCache"]}/notes/run.sh\"", launches.Single().Command);
        }
    }

    /// <summary>The agent's reconnect and its exception reports, each in an agent run of its own.</summary>
    public class ServerErrorTests
    {
        [Fact]
        public void Registration_AfterTheServerRestartsTheRejectedTokenMakesTheAgentRegisterAgain_TheStopLogsOut()
        {
            // The data and output folders are made here rather than by the host, so both server
            // runs share them and the registration file survives the restart.
            string data = AgentSite.Data(), outPath = AgentSite.Temp("out");
            // Both server runs use the same port, so the URL written into the agent's config keeps
            // working.
            int port = AgentSite.FreePort();
            using (AgentSite site = new AgentSite("tcp://127.0.0.1:" + port))
            {
                string agentId;
                using (DeploymentServerHost server = new DeploymentServerHost(data, outPath, port))
                {
                    // Stopped once the sample package is installed and its audit file sent, the last calls.
                    site.Start();
                    Assert.True(AgentSite.Until(() => { lock (server.Output) return server.Output.Any(l => l.Contains("SaveInstallResult")) && server.Output.Any(l => l.Contains("IAudit result")); }), site.Agent.Output);
                    // The agent id is read before the first server is disposed.
                    agentId = XElement.Load(site["registration.xml"]).Element("registration_id").Value;
                }
                using (DeploymentServerHost restarted = new DeploymentServerHost(data, outPath, port))
                {
                    // The user's package query carries the old token: rejected, the agent registers again.
                    site.Login("reconnect-user");
                    // The new login must carry the same agent id, and the agent's log must contain
                    // the ping error about the expired session.
                    Assert.True(AgentSite.Until(() => { lock (restarted.Output) return restarted.Output.Any(l => l.Contains("Login") && l.Contains("agent " + agentId)); }), site.Agent.Output);
                    Assert.Contains("Chyba při pokusu o ping serveru - vypršela session.", File.ReadAllText(site["Logs/App.Core.log"]));
                    site.Login("reconnect-user2");
                    // After a second user logs in, a query from the same agent id must report 1
                    // users.
                    Assert.True(AgentSite.Until(() => { lock (restarted.Output) return restarted.Output.Any(l => l.Contains("QueryPackages from agent " + agentId) && l.Contains("1 users")); }), site.Agent.Output);
                    site.Agent.PressEnter();
                    Assert.True(site.Agent.WaitForExit());
                    lock (restarted.Output)
                        Assert.Contains(restarted.Output, l => l.Contains("Logout agent " + agentId));
                    Assert.NotNull(XElement.Load(Path.Combine(outPath, "registrations", agentId + ".xml")).Attribute("logged_out"));
                }
            }
            // The shared folders are deleted after the site, outside the using blocks.
            AgentSite.Delete(data);
            AgentSite.Delete(outPath);
        }

        [Fact]
        public void ExceptionReports_ReachTheServerUpToTheLimit()
        {
            // The self-update fails at each registration attempt, each failure reported.
            string data = AgentSite.Data();
            // A server version of 0.9 leads to the self-update, and the updater script exits with
            // 1, so each update attempt fails.
            File.WriteAllText(Path.Combine(data, "version.txt"), "0.9");
            File.WriteAllText(Path.Combine(data, "updates", "agent", "files", "Support.App.Updater.exe"), "#!/bin/sh\nexit 1\n");
            // The settings shorten the registration attempt delay to 1 and set the exception
            // report limit to 2.
            using (DeploymentServerHost server = new DeploymentServerHost(data))
            using (AgentSite site = new AgentSite(server.Url, "registration attemptDelay 1", "ExceptionLimit Limit 2"))
            {
                // Waits for the agent's message that a report is dropped because the limit was
                // reached. Exactly 2 reports must exist, each carrying the updater's result 1.
                Assert.True(site.Start().WaitFor("Zpráva nebude odeslána, už jich bylo moc"), site.Agent.Output);
                string[] reports = Directory.GetFiles(Path.Combine(server.OutPath, "exceptions"));
                Assert.Equal(2, reports.Length);
                Assert.All(reports, r => Assert.Contains("Aktualizace agenta skončila s výsledkem: \"1\"", File.ReadAllText(r)));
                // No registrations folder exists, so the agent never got as far as registering.
                Assert.False(Directory.Exists(Path.Combine(server.OutPath, "registrations")));
                // OutPath is deleted here, because the host's Dispose only ends its process.
                AgentSite.Delete(server.OutPath);
            }
            AgentSite.Delete(data);
        }
    }
}
