/*
 * Drives Updater, FileAnalyzer and OldFilesCleaner on real files in fresh source and destination
 * folders. The tests check copying of new and changed files, skipping of unchanged ones, the usage
 * text of the built executable, exit codes for bad definitions, a failed service stop and the
 * removal of leftover files. The constructor creates the folders and Dispose deletes them with
 * everything in them. Definition writes the update XML, wrapped in an update element, that each
 * Updater is built from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalleTor.Support.Actualizer;
using ZalleTor.Support.Actualizer.Definition;
using ZalleTor.Support.Actualizer.Files;
using ZalleTor.Tests.AppCore;
using ZalleTor.Tests.DeploymentServer;
using Xunit;

namespace ZalleTor.Tests.Actualizer
{
    /// <summary>The update run through Updater, as Program drives it, on temporary folders; the usage.</summary>
    public class ActualizerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder named by a fresh
        /// GUID and no two tests share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "actualizer-" + Guid.NewGuid().ToString("N"));
        private string Src { get { return Path.Combine(root, "src"); } }
        private string Dst { get { return Path.Combine(root, "dst"); } }

        public ActualizerTests()
        {
            Directory.CreateDirectory(Src);
            Directory.CreateDirectory(Dst);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Definition(string content)
        {
            string file = Path.Combine(root, "update.xml");
            File.WriteAllText(file, "<update>" + content + "</update>");
            return file;
        }

        /// <summary>
        /// Every .dll goes to the destination root and app.cfg goes into conf. No test creates
        /// gone.dll, so the upgrade test shows that a listed file missing from the source does not
        /// fail the run.
        /// </summary>
        private const string Files = "<files><file source=\"*.dll\" destination=\"\"/><file source=\"app.cfg\" destination=\"conf\"/><file source=\"gone.dll\" destination=\"\"/></files>";

        [Fact]
        public void Upgrade_CopiesNewAndChangedFilesOnce()
        {
            File.WriteAllText(Path.Combine(Src, "a.dll"), "new a");
            File.WriteAllText(Path.Combine(Src, "b.dll"), "b");
            File.WriteAllText(Path.Combine(Src, "app.cfg"), "cfg");
            File.WriteAllText(Path.Combine(Dst, "a.dll"), "old a");
            // Dating the old copy back to 2020 makes it older than the source, so it counts as
            // changed.
            File.SetLastWriteTimeUtc(Path.Combine(Dst, "a.dll"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            string definition = Definition(Files);

            Assert.Equal(ExitCodes.InstallOk, new Updater(definition, Src, Dst).DoUpgrade());
            Assert.Equal("new a", File.ReadAllText(Path.Combine(Dst, "a.dll")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Dst, "b.dll")));
            Assert.Equal("cfg", File.ReadAllText(Path.Combine(Dst, "conf", "app.cfg")));
            // the replaced a.dll was renamed to a.dll.$delete$ and, not being locked, deleted at once
            Assert.Empty(Directory.GetFiles(Dst, "*.$delete$*"));

            // second run: nothing changed, nothing copied
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(Dst, "b.dll"));
            // A fresh Updater sees the destination as the first run left it, so it must report no
            // upgrade. Its DoUpgrade still returns InstallOk, and the unchanged write time shows
            // b.dll was not copied again.
            Updater second = new Updater(definition, Src, Dst);
            Assert.False(second.CheckUpgradeAvailable());
            Assert.Equal(ExitCodes.InstallOk, second.DoUpgrade());
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(Dst, "b.dll")));
        }

        [Fact]
        public void Analyzer_TakesAFileMatchedTwiceOnce_AndAnotherSizeInTheSameSecondAsChanged()
        {
            File.WriteAllText(Path.Combine(Src, "a.dll"), "new a");
            File.WriteAllText(Path.Combine(Dst, "a.dll"), "old");
            // The write times are equal but the lengths differ ("old" has 3 characters, "new a"
            // has 5), so only the size can mark the file as changed.
            File.SetLastWriteTimeUtc(Path.Combine(Dst, "a.dll"), File.GetLastWriteTimeUtc(Path.Combine(Src, "a.dll")));

            // a.dll matches both patterns, and the single result shows it is listed once.
            List<UpdateFileInfo> found = FileAnalyzer.FindAllFiles(Src, new List<FileItemInfo> { new FileItemInfo("*.dll", ""), new FileItemInfo("a.dll", "") });
            Assert.Single(found);
            Assert.Single(FileAnalyzer.AnalyzeChangedFiles(Dst, found));
        }

        [Fact]
        public void WrongArgumentCount_PrintsTheUsageAndCopiesNothing()
        {
            File.WriteAllText(Path.Combine(Src, "a.dll"), "a");
            // The built executable runs under mono with the definition and the source folder but
            // no destination, one argument short. It still exits with 0 after printing the usage,
            // and the destination stays empty.
            string exe = Path.Combine(DeploymentServerHost.RepositoryRoot(), "bin", "Actualizer", "Support.Actualizer.exe");
            using (AgentProcess actualizer = new AgentProcess("mono", $"\"{exe}\" \"{Definition(Files)}\" \"{Src}\"", Dst))
            {
                actualizer.PressEnter();
                Assert.True(actualizer.WaitForExit());
                Assert.Contains("Support.Actualizer.exe <file.xml> <sourcedir> <destdir>", actualizer.Output);
                Assert.Equal(0, actualizer.ExitCode);
            }
            Assert.Empty(Directory.GetFiles(Dst));
        }

        [Fact]
        public void MissingOrBrokenDefinition_GivesItsExitCode()
        {
            // The definition is read in the constructor, so a missing file and a truncated one
            // both throw there, each with its own code.
            Assert.Equal(ExitCodes.FileListMissing,
                Assert.Throws<ExitCodeException>(() => new Updater(Path.Combine(root, "none.xml"), Src, Dst)).Code);
            string broken = Path.Combine(root, "broken.xml");
            File.WriteAllText(broken, "<update><file source=");
            Assert.Equal(ExitCodes.FileListXmlError,
                Assert.Throws<ExitCodeException>(() => new Updater(broken, Src, Dst)).Code);
        }

        [Fact]
        public void ServiceThatCannotBeStopped_FailsBeforeAnyFileIsTouched()
        {
            File.WriteAllText(Path.Combine(Src, "a.dll"), "new a");
            File.WriteAllText(Path.Combine(Dst, "a.dll"), "old a");
            File.SetLastWriteTimeUtc(Path.Combine(Dst, "a.dll"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Updater updater = new Updater(Definition("<services><service name=\"AgentTestService\" timeout=\"1000\"/></services>" + Files), Src, Dst);

            // The failed stop must come before any copying: a.dll keeps its old text and b.dll is
            // not created.
            Assert.Equal(ExitCodes.ServiceStopException, Assert.Throws<ExitCodeException>(() => updater.DoUpgrade()).Code);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(Dst, "a.dll")));
            Assert.False(File.Exists(Path.Combine(Dst, "b.dll")));
        }

        [Fact]
        public void OldFilesCleaner_DeletesLeftoversInSubfolders()
        {
            Directory.CreateDirectory(Path.Combine(Dst, "sub"));
            File.WriteAllText(Path.Combine(Dst, "a.dll.$delete$"), "");
            File.WriteAllText(Path.Combine(Dst, "sub", "b.dll.$delete$2"), "");
            File.WriteAllText(Path.Combine(Dst, "c.dll"), "");

            // The count of 2 covers both leftovers, one with a numbered suffix after .$delete$ and
            // one in a subfolder. c.dll is the only file left.
            Assert.Equal(2, OldFilesCleaner.CheckDeleteOldFiles(Dst));
            Assert.Equal(new[] { Path.Combine(Dst, "c.dll") }, Directory.GetFiles(Dst, "*", SearchOption.AllDirectories));
        }
    }
}
