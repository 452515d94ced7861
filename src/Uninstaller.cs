using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace HearthLayer.Setup
{
    /// <summary>Runs the installed NSIS uninstaller, for Setup's own uninstall and for calls forwarded to it.</summary>
    internal static class Uninstaller
    {
        // Carries the install folder to a copy relaunched from %TEMP%.
        private const string InstallDirFlag = "--install-dir";

        private static string SelfPath => typeof(Uninstaller).Assembly.Location;

        /// <summary>
        /// True when a call meant for the NSIS uninstaller reached Setup: it carries the silent
        /// switch /S or _?=&lt;folder&gt;. A path such as /tmp/x.png is not a switch.
        /// </summary>
        public static bool IsNsisCall(string[] args)
            => args.Skip(1).Any(a => a == "/S" || a.StartsWith("_?="));

        /// <summary>Runs the uninstaller with the NSIS arguments of this call and returns its exit code.</summary>
        public static int RunPassThrough(string[] args)
        {
            string? dir = InstallDirFromArgs(args) ?? FindInstallDir();
            string? uninstaller = dir == null ? null : Path.Combine(dir, InstallLocation.UninstallName);
            if (uninstaller == null || !File.Exists(uninstaller))
            {
                Log("pass-through: no uninstaller");
                return 1;
            }

            // Setup's own flags stay behind; _?= stays last, as NSIS wants it.
            var psi = new ProcessStartInfo(uninstaller, string.Join(" ", args.Skip(1).Where(a => !a.StartsWith("--"))))
            {
                UseShellExecute = false
            };
            using var process = Process.Start(psi)!;
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// A Setup.exe inside the install folder would lock a file the uninstaller removes, so it
        /// starts a copy of itself from %TEMP% with the same arguments plus the install folder, and
        /// returns true. A copy in %TEMP% is not inside the install folder, so it never relaunches.
        /// </summary>
        public static bool RelaunchFromTempIfNeeded(string[] args)
        {
            string? dir = InstallLocation.FromOwnLocation(SelfPath);
            if (dir == null)
                return false;

            try
            {
                string temp = Path.Combine(Path.GetTempPath(), "HearthLayerSetup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                string copy = Path.Combine(temp, Path.GetFileName(SelfPath));
                File.Copy(SelfPath, copy);
                var arguments = args.Skip(1).Concat(new[] { InstallDirFlag, dir }).Select(a => "\"" + a + "\"");
                Process.Start(new ProcessStartInfo(copy, string.Join(" ", arguments))
                {
                    UseShellExecute = false,
                    WorkingDirectory = temp
                });
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
            {
                Log("relaunch: " + ex.Message);
                return false;
            }
        }

        /// <summary>The install folder named on the command line by a relaunch or by NSIS's _?=, which takes the rest of the line.</summary>
        public static string? InstallDirFromArgs(string[] args)
        {
            int flag = Array.IndexOf(args, InstallDirFlag);
            if (flag >= 0 && flag + 1 < args.Length)
                return args[flag + 1];
            int nsis = Array.FindIndex(args, a => a.StartsWith("_?="));
            return nsis >= 0 ? string.Join(" ", args.Skip(nsis)).Substring(3) : null;
        }

        /// <summary>
        /// App derives from WPF's Application, so its Log is reached only through here: the
        /// methods above then also run where WPF can't load, as in the tests under Mono.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Log(string message) => App.Log(message);

        public static string? FindInstallDir()
            => InstallLocation.FromOwnLocation(SelfPath) ?? InstallLocation.Find();

        /// <summary>Runs the uninstaller silently in place and reports the share of the folder removed, 0 to 100.</summary>
        public static async Task RunAsync(string dir, IProgress<double> progress, CancellationToken cancel)
        {
            string uninstaller = Path.Combine(dir, InstallLocation.UninstallName);
            if (!File.Exists(uninstaller))
                throw new InvalidOperationException(Strings.UninstallerMissing);

            // Example: 200 MB at the start and 50 MB left reports 75.
            long start = Math.Max(1, Installer.DirectorySize(dir));

            // _?= keeps NSIS from copying itself away, so the process ends only when the removal does.
            var psi = new ProcessStartInfo(uninstaller, "/S _?=" + dir)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi) ?? throw new InvalidOperationException(Strings.UninstallerMissing);

            while (!process.HasExited)
            {
                await Task.Delay(120, cancel);
                long left = Installer.DirectorySize(dir);
                progress.Report(Math.Max(0, Math.Min(100, 100.0 * (start - left) / start)));
            }

            if (process.ExitCode != 0)
                throw new InvalidOperationException(Strings.UninstallerExit(process.ExitCode));

            // An uninstaller run in place can't remove itself, so it goes here, and so does the
            // folder once empty.
            File.Delete(uninstaller);
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
            progress.Report(100);
        }
    }
}
