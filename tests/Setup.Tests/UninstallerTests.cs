/*
 * Installs into a temporary location, then checks removal, the missing-uninstaller error, and
 * command-line handling. That covers telling NSIS-style calls apart from this program's own flags,
 * running the uninstaller pass-through, and reading the install folder from the arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace HearthLayer.Setup.Tests
{
    public class UninstallerTests
    {
        [Fact]
        public async Task Uninstall_RemovesTheAppAndItsEntry()
        {
            using var install = new TempInstall();
            await Installer.RunAsync(new Reports<InstallProgress>(), CancellationToken.None);
            var reports = new Reports<double>();

            // The folder comes from FindInstallDir, so the test also checks that the entry just
            // written by the install can be found again.
            await Uninstaller.RunAsync(Uninstaller.FindInstallDir(), reports, CancellationToken.None);

            Assert.False(Directory.Exists(install.Dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TempInstall.EntryKey));
            // Uninstall progress ends at exactly 100, unlike the installer's 98.
            Assert.Equal(100, reports.Last());
        }

        [Fact]
        public async Task Uninstall_WithoutUninstallerFails()
        {
            // No install is run, so the folder has no uninstaller in it.
            using var install = new TempInstall();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Uninstaller.RunAsync(install.Dir, new Reports<double>(), CancellationToken.None));

            Assert.Equal(Strings.UninstallerMissing, error.Message);
        }

        [Fact]
        public void IsNsisCall_TakesOnlyNsisSwitches()
        {
            // NSIS calls are recognised by the /S switch or a _?= folder argument.
            Assert.True(Uninstaller.IsNsisCall(new[] { "Setup.exe", "/S" }));
            Assert.True(Uninstaller.IsNsisCall(new[] { "Setup.exe", "_?=/opt/hearth layer" }));
            Assert.False(Uninstaller.IsNsisCall(new[] { "Setup.exe", "--uninstall" }));
            Assert.False(Uninstaller.IsNsisCall(new[] { "Setup.exe", "--demo" }));
            // A path that ends in S.png must not be mistaken for the /S switch.
            Assert.False(Uninstaller.IsNsisCall(new[] { "Setup.exe", "--preview", "50", "/tmp/S.png" }));
        }

        [Fact]
        public async Task RunPassThrough_ReturnsTheUninstallersExitCode()
        {
            using var install = new TempInstall();
            await Installer.RunAsync(new Reports<InstallProgress>(), CancellationToken.None);

            // Both --uninstall and /S are passed. The returned code 0 and the removed files and
            // entry show the uninstaller really ran.
            int code = Uninstaller.RunPassThrough(new[] { "Setup.exe", "--uninstall", "/S" });

            Assert.Equal(0, code);
            Assert.False(File.Exists(Path.Combine(install.Dir, "HearthLayer.exe")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TempInstall.EntryKey));
        }

        [Fact]
        public void InstallDirFromArgs_ReadsTheRelaunchFlagOrNsisFolder()
        {
            // For a plain --uninstall call, RelaunchFromTempIfNeeded returns false.
            Assert.False(Uninstaller.RelaunchFromTempIfNeeded(new[] { "Setup.exe", "--uninstall" }));
            Assert.Equal("/opt/hearth layer",
                Uninstaller.InstallDirFromArgs(new[] { "Setup.exe", "--uninstall", "--install-dir", "/opt/hearth layer" }));
            // An NSIS folder containing a space arrives split across arguments. "_?=/opt/hearth"
            // followed by "layer" must be joined back into "/opt/hearth layer".
            Assert.Equal("/opt/hearth layer",
                Uninstaller.InstallDirFromArgs(new[] { "Setup.exe", "/S", "_?=/opt/hearth", "layer" }));
            // With neither --install-dir nor _?= present, there is no folder and the result is
            // null.
            Assert.Null(Uninstaller.InstallDirFromArgs(new[] { "Setup.exe", "--uninstall" }));
        }
    }
}
