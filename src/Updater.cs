using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace HearthLayer.Setup
{
    /// <summary>Replaces the installed app with the embedded payload and starts it again.</summary>
    internal static class Updater
    {
        /// <summary>Waits for the app to end, installs, and launches the updated app. Failures propagate to the caller.</summary>
        public static async Task RunAsync(UpdateRequest request, IProgress<double> progress)
        {
            // The installer can't replace files of a running app (InstallerExit(2)).
            if (request.Pid is int pid)
            {
                try
                {
                    using var app = Process.GetProcessById(pid);
                    await Task.Run(() => app.WaitForExit());
                }
                catch (ArgumentException)
                {
                    // The app has already ended.
                }
            }

            string exe = await Installer.RunAsync(
                new Progress<InstallProgress>(p => progress.Report(p.Percent)), CancellationToken.None);
            Installer.Launch(exe);
        }
    }
}
