/*
 * Routes each launch of the setup process by its command line, in a fixed order. Uninstaller
 * pass-through calls and uninstall relaunches exit first, then a named mutex turns away a second
 * copy, then update arguments pick a visible or hidden update, and anything else opens MainWindow
 * in a mode. Log appends timestamped lines to a temp-folder file on every path.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace HearthLayer.Setup
{
    /// <summary>Startup gate: forwarded uninstaller calls exit before any window appears, a second instance exits, and update/uninstall commands become the right setup mode.</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held from startup until OnExit disposes it; owning it marks this process as the running
        /// setup.
        /// </summary>
        private Mutex? _single;

        internal static void Log(string message)
        {
            // Only IO and access errors are swallowed, so a locked or unwritable log never stops
            // setup.
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "HearthLayerSetup.log"),
                    $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (_, ex) => Log("UI: " + ex.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, ex) => Log("Domain: " + ex.ExceptionObject);

            var args = Environment.GetCommandLineArgs();
            Log("start: " + string.Join(" | ", args));

            // These checks run before the mutex is created, so pass-through calls and successful
            // relaunches never take it or check it.
            if (Uninstaller.IsNsisCall(args))
            {
                Shutdown(Uninstaller.RunPassThrough(args));
                return;
            }
            if (args.Contains("--uninstall") && Uninstaller.RelaunchFromTempIfNeeded(args))
            {
                Shutdown();
                return;
            }

            // Local\ scopes the name to the current session, and first is false when another
            // process already created it.
            _single = new Mutex(true, @"Local\HearthLayerSetup", out var first);
            if (!first)
            {
                Log("another instance is running");
                Shutdown();
                return;
            }

            base.OnStartup(e);

            if (UpdateRequest.IsUpdateCall(args))
            {
                UpdateRequest request;
                try
                {
                    request = UpdateRequest.Parse(args);
                }
                catch (Exception ex)
                {
                    Log("update args: " + ex.Message);
                    Shutdown(1);
                    return;
                }

                // The task is discarded rather than awaited; RunHiddenUpdateAsync catches its own
                // failures and ends the app itself.
                if (request.Hidden)
                    _ = RunHiddenUpdateAsync(request);
                else
                {
                    MainWindow = new UpdateWindow(request);
                    MainWindow.Show();
                }
                return;
            }

            var mode = args.Contains("--uninstall") ? SetupMode.Uninstall
                     : args.Contains("--demo") ? SetupMode.Demo
                     : SetupMode.Install;
            MainWindow = new MainWindow(mode);
            MainWindow.Show();
        }

        /// <summary>Applies an in-app update without ever showing a window.</summary>
        private async Task RunHiddenUpdateAsync(UpdateRequest request)
        {
            // No window ever opens on this path, so only the explicit Shutdown below ends the
            // process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            request.SignalReady();

            try
            {
                await Updater.RunAsync(request, new Progress<double>());
            }
            catch (Exception ex)
            {
                Log("update (hidden): " + ex);
            }

            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _single?.Dispose();
            base.OnExit(e);
        }
    }
}
