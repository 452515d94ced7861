/*
 * Installs the app by writing the NSIS installer embedded in this assembly to a fresh temp folder,
 * running it silently, and polling the install folder's size until it exits. Progress runs on one
 * 0–100 scale: extraction fills 0–5, the watched install 5–95, and the final check reports 98. The
 * install folder comes from InstallLocation.Find when an install exists, otherwise a default under
 * local application data, and it is looked up again afterwards to find the exe. The temp folder is
 * deleted on success, failure and cancellation alike.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace HearthLayer.Setup
{
    /// <summary>
    /// One progress report: a percent on the 0–100 scale used by Installer, plus step text, or null
    /// when a report carries none.
    /// </summary>
    internal sealed class InstallProgress
    {
        public InstallProgress(double percent, string? step)
        {
            Percent = percent;
            Step = step;
        }

        public double Percent { get; }

        public string? Step { get; }
    }

    /// <summary>Runs the embedded NSIS payload installer once and reports its progress.</summary>
    internal static class Installer
    {
        private const string AppExe = "HearthLayer.exe";

        /// <summary>
        /// Reads a build-time AssemblyMetadata value, giving an empty string when the key is
        /// absent.
        /// </summary>
        private static string Metadata(string key) =>
            typeof(Installer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                             .FirstOrDefault(a => a.Key == key)?.Value ?? "";

        /// <summary>Extract the NSIS installer, run it silently,
        /// and mirror progress by polling the install directory size. Returns the exe path.</summary>
        public static async Task<string> RunAsync(IProgress<InstallProgress> progress, CancellationToken cancel)
        {
            // An absent or unparseable PayloadSize leaves expected at 0, which turns off progress
            // reports during the silent install below.
            long.TryParse(Metadata("PayloadSize"), out var expected);
            string installDirName = Metadata("InstallDirName");
            if (installDirName.Length == 0) installDirName = "hearthlayer";

            // A GUID in N format makes the work folder unique per run.
            string work = Path.Combine(Path.GetTempPath(), "HearthLayerSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string payload = Path.Combine(work, "HearthLayer-Core.exe");

            try
            {
                await ExtractPayloadAsync(payload, progress, cancel);

                string installDir = FindExistingInstallDir() ?? DefaultInstallDir(installDirName);
                progress.Report(new InstallProgress(5, Strings.Copying));

                // /S is the standard NSIS silent switch.
                var psi = new ProcessStartInfo(payload, "/S")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = work
                };
                using var process = Process.Start(psi) ?? throw new InvalidOperationException(Strings.MissingPayload);

                long? minSeen = null;
                bool shortcutsShown = false;

                while (!process.HasExited)
                {
                    try { await Task.Delay(120, cancel); }
                    catch (OperationCanceledException)
                    {
                        // A cancelled install stops the silent installer too, and waits for it to
                        // exit, so the finally block can delete the folder its exe runs from.
                        if (!process.HasExited) process.Kill();
                        process.WaitForExit();
                        throw;
                    }
                    long size = DirectorySize(installDir);
                    // Growth is measured from the smallest size seen, because the watched folder
                    // may already hold an older install. Example: with expected 200 MB, a folder
                    // that starts at 300 MB, drops to 250 MB and grows to 350 MB gives (350 − 250)
                    // / 200 = 0.5, reported as 5 + 0.5 × 90 = 50.
                    minSeen = minSeen is null ? size : Math.Min(minSeen.Value, size);
                    if (expected > 0)
                    {
                        double fraction = Math.Max(0, Math.Min(1, (size - minSeen.Value) / (double)expected));
                        // The Shortcuts step is sent once, on the first report past 97% of the
                        // expected size; later reports carry null.
                        string? step = fraction > 0.97 && !shortcutsShown ? Strings.Shortcuts : null;
                        if (step is not null) shortcutsShown = true;
                        progress.Report(new InstallProgress(5 + fraction * 90, step));
                    }
                }

                if (process.ExitCode != 0)
                    throw new InvalidOperationException(Strings.InstallerExit(process.ExitCode));

                // Looked up again because the installer may have registered a different folder
                // than the one watched; falls back to the watched folder.
                string exe = Path.Combine(FindExistingInstallDir() ?? installDir, AppExe);
                if (!File.Exists(exe)) throw new InvalidOperationException(Strings.AppMissing);
                progress.Report(new InstallProgress(98, Strings.Shortcuts));
                return exe;
            }
            finally
            {
                TryDelete(work);
            }
        }

        public static void Launch(string exe)
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
        }

        private static async Task ExtractPayloadAsync(string target, IProgress<InstallProgress> progress, CancellationToken cancel)
        {
            using Stream source = typeof(Installer).Assembly.GetManifestResourceStream("payload.exe")
                ?? throw new InvalidOperationException(Strings.MissingPayload);
            using var destination = File.Create(target);
            var buffer = new byte[1024 * 1024];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
            {
                await destination.WriteAsync(buffer, 0, read, cancel);
                copied += read;
                // Maps bytes copied onto 0–5; for example, 2 MiB copied of a 10 MiB payload
                // reports 1.0.
                progress.Report(new InstallProgress(5.0 * copied / Math.Max(1, source.Length), null));
            }
        }

        private static string? FindExistingInstallDir() => InstallLocation.Find();

        private static string DefaultInstallDir(string dirName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", dirName);

        internal static long DirectorySize(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                long total = 0;
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try { total += f.Length; }
                    catch (IOException) { }          // mid-copy, ACL race
                    catch (UnauthorizedAccessException) { }
                }
                return total;
            }
            catch (IOException) { return 0; }   // directory vanished mid-enumeration
            catch (UnauthorizedAccessException) { return 0; }
        }

        private static void TryDelete(string dir)
        {
            // A failed delete is ignored, so a locked work folder is left in temp rather than
            // failing the install.
            try { Directory.Delete(dir, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
