/*
 * Checks how the install folder is found: first from the product's per-user uninstall entry, and
 * also from the running setup's own path. Each test gets a fresh, uniquely named uninstall subkey,
 * user software key and temp folder, because xUnit builds a new instance per test. Dispose removes
 * all three. Entry writes into the one uninstall subkey, so later calls overwrite its values and
 * build on what earlier calls left.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace HearthLayer.Setup.Tests
{
    public class InstallLocationTests : IDisposable
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        readonly string _subkey = "HearthLayerTest-" + Guid.NewGuid().ToString("N");
        readonly string _dir = Path.Combine(Path.GetTempPath(), "HearthLayerTest-" + Guid.NewGuid().ToString("N"));

        public InstallLocationTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // Passing false means cleanup does not throw when a test never created this key. The
            // user key under Software is only made by one test.
            Registry.CurrentUser.DeleteSubKey(UninstallKey + _subkey, false);
            Registry.CurrentUser.DeleteSubKey(@"Software\" + _subkey, false);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Every call rewrites DisplayName as well as the named value. Values set by earlier calls
        /// stay in the key.
        /// </summary>
        void Entry(string name, string value, string displayName = "HearthLayer")
        {
            using var entry = Registry.CurrentUser.CreateSubKey(UninstallKey + _subkey);
            entry.SetValue("DisplayName", displayName);
            entry.SetValue(name, value);
        }

        [Fact]
        public void Find_MatchesTheProductNameOnly()
        {
            Entry("InstallLocation", _dir, "HearthLayerX");
            // A display name that merely runs on past the product name must not match. A name that
            // adds a separate word after it must match.
            Assert.Null(InstallLocation.Find());

            Entry("InstallLocation", _dir, "HearthLayer Beta");
            Assert.Equal(_dir, InstallLocation.Find());
        }

        [Fact]
        public void Find_FallsBackToTheUserKeyThenTheUninstaller()
        {
            string missing = Path.Combine(_dir, "missing");
            // InstallLocation points at a folder that does not exist, so Find has to reject it
            // rather than return it.
            Entry("InstallLocation", missing);
            Assert.Null(InstallLocation.Find());

            // Only the uninstaller's folder must exist, not the exe itself. The trailing /S switch
            // has to be cut off before taking the folder.
            Entry("QuietUninstallString", Path.Combine(_dir, "Uninstall HearthLayer.exe") + " /S");
            Assert.Equal(_dir, InstallLocation.Find());

            string quoted = Path.Combine(_dir, "quoted dir");
            Directory.CreateDirectory(quoted);
            // A quoted path with a space needs the quotes removed and the switch after the closing
            // quote dropped.
            Entry("QuietUninstallString", "\"" + Path.Combine(quoted, "Uninstall HearthLayer.exe") + "\" /S");
            Assert.Equal(quoted, InstallLocation.Find());

            string user = Path.Combine(_dir, "user");
            Directory.CreateDirectory(user);
            // The user key wins over both uninstall values, which are still present.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + _subkey))
                key.SetValue("InstallLocation", user);
            Assert.Equal(user, InstallLocation.Find());
        }

        [Fact]
        public void FromOwnLocation_NeedsTheUninstallerBesideResources()
        {
            // Setup.exe sits in a resources folder, and the folder one level up is the candidate
            // install folder.
            string self = Path.Combine(_dir, "resources", "Setup.exe");
            Assert.Null(InstallLocation.FromOwnLocation(self));

            File.WriteAllText(Path.Combine(_dir, "Uninstall HearthLayer.exe"), "");
            Assert.Equal(_dir, InstallLocation.FromOwnLocation(self));
            // The same uninstaller does not count when Setup.exe is in a folder not named
            // resources.
            Assert.Null(InstallLocation.FromOwnLocation(Path.Combine(_dir, "bin", "Setup.exe")));
        }
    }
}
