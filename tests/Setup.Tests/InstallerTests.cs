/*
 * Runs the real install against the temporary entry that TempInstall sets up. The tests check
 * where the files land, what progress is reported, and how a failing installer surfaces.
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
    public class InstallerTests
    {
        [Fact]
        public async Task Install_PutsTheAppInTheFolderTheEntryNames()
        {
            using var install = new TempInstall();
            var reports = new Reports<InstallProgress>();

            string exe = await Installer.RunAsync(reports, CancellationToken.None);

            Assert.Equal(Path.Combine(install.Dir, "HearthLayer.exe"), exe);
            Assert.True(File.Exists(exe));
            Assert.True(File.Exists(Path.Combine(install.Dir, "Uninstall HearthLayer.exe")));
            Assert.Contains(reports, r => r.Step == Strings.Copying);
            // The installer's last report is 98, not 100, so that value is asserted exactly.
            Assert.Equal(98, reports.Last().Percent);
        }

        [Fact]
        public async Task Install_FailsWithTheInstallersExitCode()
        {
            using var install = new TempInstall();
            // A file where the install folder should be: the installer can't make the folder.
            string blocked = Path.Combine(install.Dir, "blocked");
            // A plain file at the target path makes folder creation fail.
            File.WriteAllText(blocked, "");
            using (var entry = Registry.CurrentUser.CreateSubKey(TempInstall.EntryKey))
                entry.SetValue("InstallLocation", blocked);

            // The error text must be built from the installer's exit code, here 1, rather than
            // being a generic message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Installer.RunAsync(new Reports<InstallProgress>(), CancellationToken.None));

            Assert.Equal(Strings.InstallerExit(1), error.Message);
        }
    }
}
