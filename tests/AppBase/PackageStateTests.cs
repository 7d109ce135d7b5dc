/*
 * Tests how an installed package state decides on a reinstall against the server's state, how the
 * install exit codes are parsed, and that a state survives an XML round trip through
 * XmlObjectSerializer. Every state comes from State, which fills one package with a version and a
 * two-item install structure, so a test changes only the field it checks.
 */
using System;
using System.IO;
using System.Linq;
using ZalleTor.App.Base.Files;
using ZalleTor.App.Base.Package;
using ZalleTor.App.Base.Utility;
using Xunit;

namespace ZalleTor.Tests.AppBase
{
    /// <summary>Package states as the agent compares them and keeps them in its registry.</summary>
    public class PackageStateTests
    {
        /// <summary>
        /// One id shared by every state built here, so the installed and server states describe the
        /// same package; it is set once per test run, not per test.
        /// </summary>
        private static readonly Guid PackageId = Guid.NewGuid();

        /// <summary>
        /// Builds a new state on each call, so a test can change one copy without touching the
        /// other; only the reinstall mode differs between calls.
        /// </summary>
        private static ActualPackageState State(ReinstallModeEnum mode)
        {
            var version = new PackageVersion
            {
                PackageId = PackageId, Version = 3, InstallCommand = "setup.exe /q", DestinationPath = "%DEFAULT%\\App",
                SourcePath = "App", ExitCodesInstall = "0;3010"
            };
            // The fixed UTC ComputeTime keeps two built states equal, and every item time is
            // derived from it.
            var structure = new InstallStructure(PackageId) { SourcePath = "App", ComputeTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            // Item order matters: Items[1] is the file whose MD5 the "file" case changes.
            structure.Items.Add(new DirectoryInstallItem { RelativePath = "bin", CreationTimeUtc = structure.ComputeTime, LastWriteTime = structure.ComputeTime });
            structure.Items.Add(new FileInstallItem
            {
                RelativePath = "bin\\app.exe", Md5 = "900150983cd24fb0d6963f7d28e17f72", Length = 3,
                Attributes = FileAttributes.ReadOnly, CreationTimeUtc = structure.ComputeTime, LastWriteTime = structure.ComputeTime.AddMinutes(1)
            });
            return new ActualPackageState
            {
                Package = new Package { Id = PackageId, Name = "App", ReinstallMode = mode, ActualVersion = version },
                InstallStructure = structure
            };
        }

        /// <summary>
        /// Each row gives the server package's mode, one change, and whether a reinstall is
        /// expected. The installed state always uses AllwaysReinstall, so the rows show that the
        /// server package's mode decides: a changed file MD5 gives true under AllwaysReinstall but
        /// false under IgnoreFileChange.
        /// </summary>
        [Theory]
        [InlineData(ReinstallModeEnum.AllwaysReinstall, "", false)]
        [InlineData(ReinstallModeEnum.AllwaysReinstall, "file", true)]
        [InlineData(ReinstallModeEnum.AllwaysReinstall, "command", true)]
        [InlineData(ReinstallModeEnum.IgnoreFileChange, "file", false)]
        [InlineData(ReinstallModeEnum.IgnoreFileChange, "version", true)]
        [InlineData(ReinstallModeEnum.IgnoreFileChange, "installed without version", true)]
        [InlineData(ReinstallModeEnum.IgnoreVersionChange, "version", false)]
        [InlineData(ReinstallModeEnum.IgnoreVersionChange, "account", true)]
        [InlineData(ReinstallModeEnum.IgnoreAllChanges, "account", false)]
        public void IsReinstallNeeded_FollowsNewPackagesMode(ReinstallModeEnum mode, string change, bool expected)
        {
            ActualPackageState installed = State(ReinstallModeEnum.AllwaysReinstall), server = State(mode);
            switch (change)
            {
                case "file": ((FileInstallItem)server.InstallStructure.Items[1]).Md5 = "changed"; break;
                case "command": server.Package.ActualVersion.InstallCommand = "setup.exe /s"; break;
                case "version": server.Package.ActualVersion.Version++; break;
                case "account": server.Package.AccountType = AccountTypeEnum.User; break;
                // This case clears the installed state's version, not the server's; under
                // IgnoreFileChange it still expects a reinstall.
                case "installed without version": installed.Package.ActualVersion = null; break;
            }
            Assert.Equal(expected, installed.IsReinstallNeeded(server));
        }

        /// <summary>
        /// Codes are split on ';', spaces are trimmed and entries that are not numbers are dropped;
        /// the result is sorted before joining, so "3010; x;1 " gives "1,3010". When no valid code
        /// is left, or the list is null, the single code 0 is expected.
        /// </summary>
        [Theory]
        [InlineData("3010; x;1 ", "1,3010")]
        [InlineData("abc", "0")]
        [InlineData(null, "0")]
        public void ExitCodes_ParsedFromList(string codes, string expected)
        {
            var version = new PackageVersion { ExitCodesInstall = codes };
            Assert.Equal(expected, string.Join(",", version.ExitCodesInstallInt.OrderBy(c => c)));
        }

        [Fact]
        public void XmlObjectSerializer_RoundTripsPackageState()
        {
            ActualPackageState state = State(ReinstallModeEnum.AllwaysReinstall);
            // GetTempFileName creates an empty file, which is why both streams open it with
            // FileMode.Open.
            string file = Path.GetTempFileName();
            try
            {
                using (var stream = new FileStream(file, FileMode.Open))
                    XmlObjectSerializer.SaveToXml(state, stream);
                ActualPackageState loaded;
                using (var stream = new FileStream(file, FileMode.Open))
                    loaded = XmlObjectSerializer.LoadFromXml<ActualPackageState>(stream);

                // The loaded state must be equal by value and need no reinstall, while a null
                // server state does need one.
                Assert.True(state.Equals(loaded));
                Assert.False(state.IsReinstallNeeded(loaded));
                Assert.True(state.IsReinstallNeeded(null));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
