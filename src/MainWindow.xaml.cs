/*
 * Runs an install, an uninstall or a demo in one window and draws a flame whose fill height
 * follows progress. Progress reports only set _target; OnFrame, hooked to
 * CompositionTarget.Rendering, eases _shown toward it on every frame and hands it to Draw, which
 * rebuilds the flame clip, wavy edge, glow, sparks, percent text and bar. While _running is true,
 * OnClosing refuses to close the window. With "--preview <percent> <path>" on the command line,
 * one still frame is saved as a PNG and the window closes without starting the frame loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace HearthLayer.Setup
{
    /// <summary>Bu pencerenin ne yapacağı.</summary>
    public enum SetupMode { Install, Uninstall, Demo }

    public partial class MainWindow : Window
    {
        // Ateş yolu geometri alanı.
        const double FlameTop = 15, FlameBottom = 43.2, FlameLeft = 18, FlameRight = 46;

        static readonly Brush SparkBrush = CreateSparkBrush();
        static Brush CreateSparkBrush()
        {
            var b = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(255, 243, 214), 0.0),
                    new GradientStop(Color.FromRgb(255, 180, 74), 0.4),
                    new GradientStop(Color.FromArgb(0, 255, 122, 47), 1.0)
                }
            };
            // Freezing lets this one brush be shared by every spark ellipse without change
            // tracking.
            b.Freeze();
            return b;
        }

        readonly SetupMode _mode;
        readonly Random _random = new Random();
        readonly List<Spark> _sparks = new List<Spark>();
        readonly DateTime _start = DateTime.Now;
        readonly DropShadowEffect _glow = new DropShadowEffect
        {
            Color = Color.FromRgb(255, 122, 47), ShadowDepth = 0, BlurRadius = 6, Opacity = 0.9
        };

        /// <summary>
        /// Percentage from 0 to 100 that the flame heads toward; install reports only raise it,
        /// uninstall reports only lower it.
        /// </summary>
        double _target;
        /// <summary>
        /// Eased value that is actually drawn; it trails _target by a few frames.
        /// </summary>
        double _shown;
        /// <summary>
        /// While true, OnClosing cancels every close attempt, including the corner button and
        /// system close.
        /// </summary>
        volatile bool _running;
        CancellationTokenSource _cancel;
        /// <summary>
        /// Highest removed percentage reported so far; in Uninstall mode it alone drives the bar,
        /// so the bar grows while the flame shrinks.
        /// </summary>
        double _removed;

        public MainWindow(SetupMode mode)
        {
            _mode = mode;
            InitializeComponent();
            // Captions are set after InitializeComponent because the named controls only exist
            // from then on.
            RetryButton.Content = Strings.Retry;
            CloseButton.Content = Strings.Close;
            UninstallButton.Content = Strings.Uninstall;
            CancelButton.Content = Strings.Cancel;
            Step.Text = Strings.Preparing;
            // Work starts on Loaded so layout sizes such as BarTrack.ActualWidth are available to
            // Draw.
            Loaded += OnLoaded;
        }

        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var args = Environment.GetCommandLineArgs();
            // The question layout is applied first, so an uninstall preview above 100 percent
            // still shows it.
            if (_mode == SetupMode.Uninstall) ShowUninstallQuestion();

            int preview = Array.IndexOf(args, "--preview");
            // Preview needs two more arguments, a percentage parsed with the invariant culture so
            // "42.5" works in any locale, and the PNG path.
            if (preview >= 0 && args.Length > preview + 2)
            {
                RenderPreview(double.Parse(args[preview + 1], CultureInfo.InvariantCulture), args[preview + 2]);
                // Returning before Rendering is hooked keeps the animation from redrawing over the
                // still frame.
                return;
            }

            CompositionTarget.Rendering += OnFrame;

            if (_mode == SetupMode.Demo) { await RunDemoAsync(); return; }
            // In Uninstall mode nothing runs here; work waits for OnConfirmUninstall.
            if (_mode == SetupMode.Install) await RunInstallAsync();
        }

        // Kaldırmayı kendi başlatmaz; sorup bekler — kullanıcı söndürmezse hiçbir şey olmaz.
        void ShowUninstallQuestion()
        {
            // Setting both to 100 makes the flame start full instead of easing up from 0.
            _target = _shown = 100;
            Percent.Visibility = Visibility.Collapsed;
            Headline.Visibility = Visibility.Visible;
            Headline.Text = Strings.UninstallQuestion;
            Step.Text = Strings.UninstallHint;
            Headline.Margin = new Thickness(0, 204, 0, 0);
            Step.Margin = new Thickness(0, 238, 0, 0);
            Step.MaxWidth = 420;
            BarTrack.Visibility = Visibility.Collapsed;
            ConfirmActions.Visibility = Visibility.Visible;
            CornerClose.Visibility = Visibility.Visible;
        }

        async void OnConfirmUninstall(object sender, RoutedEventArgs e)
        {
            // A directory passed on the command line wins; only without one is the install
            // searched for, and null means nothing to remove.
            string dir = Uninstaller.InstallDirFromArgs(Environment.GetCommandLineArgs())
                         ?? Uninstaller.FindInstallDir();
            if (dir == null)
            {
                ConfirmActions.Visibility = Visibility.Collapsed;
                Headline.Text = Strings.UninstallFailed;
                Step.Text = Strings.NotInstalled;
                return;
            }
            // Söndürürken kapatma kapalı kalır.
            ConfirmActions.Visibility = Visibility.Collapsed;
            // Set before any work so the window cannot be closed mid-removal.
            _running = true;
            CornerClose.Visibility = Visibility.Collapsed;
            BarTrack.Visibility = Visibility.Visible;
            Headline.Text = Strings.Removing;
            Step.Text = "";

            // Kurulumda ateş, kurulan payın oranına göre çoğalır; kaldırmada yönü ters:
            // kalan pay 100 iken silme biterken 0 olur.
            var progress = new Progress<double>(removed =>
            {
                // Example: a report of 30 removed gives a target of 70; Math.Min keeps a late,
                // smaller report from raising the flame again.
                _target = Math.Min(_target, 100 - removed);
                _removed = Math.Max(_removed, removed);
            });
            try
            {
                // CancellationToken.None means the removal cannot be stopped from this window.
                await Uninstaller.RunAsync(dir, progress, CancellationToken.None);
                _target = 0;
                _removed = 100;
                Headline.Text = Strings.Removed;
                await Task.Delay(1200);
            }
            catch (Exception ex)
            {
                Headline.Text = Strings.UninstallFailed;
                Step.Text = ex.Message;
            }
            finally
            {
                // Runs after both success and failure, allowing close again; Retry is hidden
                // because OnRetry starts an install, not an uninstall.
                _running = false;
                CornerClose.Visibility = Visibility.Visible;
                BarTrack.Visibility = Visibility.Collapsed;
                RetryButton.Visibility = Visibility.Collapsed;
                ErrorActions.Visibility = Visibility.Visible;
            }
        }

        async void OnRetry(object sender, RoutedEventArgs e)
        {
            // Both reset to 0 so the flame restarts empty instead of easing down from the failed
            // level.
            _target = 0;
            _shown = 0;
            Headline.Visibility = Visibility.Collapsed;
            Percent.Visibility = Visibility.Visible;
            // Undoes the margin, wrapping and tooltip that ShowError applied before installing
            // again.
            Step.Margin = new Thickness(0, 250, 0, 0);
            Step.TextWrapping = TextWrapping.Wrap;
            Step.ToolTip = null;
            Step.Text = Strings.Preparing;
            await RunInstallAsync();
        }

        async Task RunInstallAsync()
        {
            SetBusy(true);
            // A fresh source per run, since each retry calls this method again.
            _cancel = new CancellationTokenSource();
            var progress = new Progress<InstallProgress>(p =>
            {
                // Math.Max keeps the flame from moving backwards if a lower percentage arrives
                // late.
                _target = Math.Max(_target, p.Percent);
                if (p.Step != null) Step.Text = p.Step;
            });
            try
            {
                string exe = await Installer.RunAsync(progress, _cancel.Token);
                // Cleared before Close, otherwise OnClosing would cancel it.
                _running = false;  // tamamlandı: kapatılabilir
                _target = 100;
                Step.Text = Strings.Done;
                // The pause lets the flame ease to full and the done text show before the app is
                // launched.
                await Task.Delay(1600);
                Installer.Launch(exe);
                Close();
            }
            catch (OperationCanceledException) { _running = false; Close(); }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        async Task RunDemoAsync()
        {
            SetBusy(true);
            Step.Text = Strings.Copying;
            // Steps of 0.9 every 60 ms up to 85 take about 95 ticks, roughly 5.7 s, then 0.4 steps
            // take about 36 more ticks; the last value passes 100 without landing on it.
            for (double v = 0; v <= 100; v += v < 85 ? 0.9 : 0.4)  // ölçülü dolma; sarp doğrusal değil
            {
                _target = v;
                if (v > 88) Step.Text = Strings.Shortcuts;
                await Task.Delay(60);
            }
            // Needed because the loop ends just past 100, not on it.
            _target = 100;
            Step.Text = Strings.Done;
            await Task.Delay(1600);
            SetBusy(false);
            // The demo leaves the window open with only the close button.
            CornerClose.Visibility = Visibility.Visible;
        }

        void ShowError(string detail)
        {
            // SetBusy resets ErrorActions and BarTrack, so the lines below that show the actions
            // and hide the bar must come after it.
            SetBusy(false);
            Percent.Visibility = Visibility.Collapsed;
            Headline.Visibility = Visibility.Visible;
            Headline.Text = Strings.Failed;
            Headline.Margin = new Thickness(0, 204, 0, 0);
            Step.Text = detail;
            Step.Margin = new Thickness(0, 238, 0, 0);
            Step.MaxWidth = 420;
            Step.TextTrimming = TextTrimming.CharacterEllipsis;
            Step.TextWrapping = TextWrapping.NoWrap;
            Step.ToolTip = detail;   // tam metin ipucunda (yolu olan ayrıntı pencere dışına taşıyordu)
            ErrorActions.Visibility = Visibility.Visible;
            BarTrack.Visibility = Visibility.Collapsed;
        }

        void SetBusy(bool busy)
        {
            _running = busy;
            // The corner close button is hidden exactly while work is running.
            CornerClose.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            ErrorActions.Visibility = Visibility.Collapsed;
            BarTrack.Visibility = Visibility.Visible;
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// The pressed check avoids calling DragMove without the mouse button down, which WPF
        /// rejects.
        /// </summary>
        void OnDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Kurulum sürerken kapatılabilir olmanın anlamı yok; yarıda kalan kurulum düzgün bir
            // kurulum görüntüsü bırakmaz.
            if (_running) e.Cancel = true;
            // Base handlers still see the event, now possibly marked cancelled.
            base.OnClosing(e);
        }

        // ---- overlay scene ----

        void OnFrame(object sender, EventArgs e)
        {
            // Seconds since the window was created; drives the waves, breathing and spark drift.
            double t = (DateTime.Now - _start).TotalSeconds;
            // Moves 8% of the remaining gap each frame; from 0 toward 100 the values run 8, 15.4,
            // 22.1 and so on.
            _shown += (_target - _shown) * 0.08;
            // Snapping within 0.05 lets level reach exactly 0 or 1, which Draw needs for its flat
            // surface and full-flame glow.
            if (Math.Abs(_target - _shown) < 0.05) _shown = _target;
            Draw(_shown / 100.0, t, animate: true);
        }

        void Draw(double level, double t, bool animate)
        {
            level = Math.Max(0, Math.Min(1, level));
            // Example: level 0.5 gives 43.2 - 28.2 × 0.5 = 29.1 in flame coordinates.
            double flameY = FlameBottom - (FlameBottom - FlameTop) * level;
            // Waves only when partly filled; empty and full flames have a still surface.
            double amp = (level > 0 && level < 1) ? 0.55 : 0;

            var pts = new List<Point>();
            // One point per unit from 18 to 46, giving 29 points.
            for (double x = FlameLeft; x <= FlameRight; x += 1)
            {
                // Two sine waves travelling in opposite directions, the second at 45% amplitude,
                // so the surface never repeats simply.
                double y = flameY + Math.Sin(x * 0.55 + t * 2.8) * amp + Math.Sin(x * 1.3 - t * 1.9) * amp * 0.45;
                pts.Add(new Point(x, y));
            }
            var hotGeom = new StreamGeometry();
            using (var g = hotGeom.Open())
            {
                // The figure starts below FlameBottom at y 50, rises to the wave, follows it and
                // drops back, so the clip keeps everything beneath the surface.
                g.BeginFigure(new Point(FlameLeft, 50), isFilled: true, isClosed: true);
                g.LineTo(new Point(FlameLeft, pts[0].Y), false, false);
                g.PolyLineTo(pts, false, false);
                g.LineTo(new Point(FlameRight, 50), false, false);
            }
            hotGeom.Freeze();
            HotLayer.Clip = hotGeom;

            if (level > 0 && level < 1)
            {
                var edgeGeom = new StreamGeometry();
                using (var g = edgeGeom.Open())
                {
                    g.BeginFigure(pts[0], false, false);
                    // Only this polyline is stroked, so the edge shows the surface line alone.
                    g.PolyLineTo(pts.Skip(1).ToList(), true, true);
                }
                edgeGeom.Freeze();
                Edge.Data = edgeGeom;
            }
            else Edge.Data = null;

            // Sadece tam dolu hâlde nefes alma.
            double breathe = level >= 1 ? 0.10 * Math.Sin(t * 2.2) : 0;
            // level × 1.15 reaches 1 at about 87%; at level 0.5 the opacity is 0.575 × 0.85 ≈
            // 0.49.
            Halo.Opacity = Math.Min(1, level * 1.15) * (0.85 + breathe);
            FlameHost.Effect = level >= 1 ? _glow : null;
            // The blur swings between 4.8 and 7.2 in step with the breathing; _glow is left
            // unfrozen so it can change here.
            if (level >= 1) _glow.BlurRadius = 6 + Math.Sin(t * 2.2) * 1.2;

            if (animate) UpdateSparks(level, t);

            int pct = (int)Math.Round(level * 100);
            Percent.Text = pct + "%";
            // Install and demo follow the eased level; uninstall follows _removed instead of the
            // falling flame.
            BarFill.Width = BarTrack.ActualWidth * (_mode == SetupMode.Uninstall ? _removed / 100.0 : level);
        }

        void UpdateSparks(double level, double t)
        {
            // Spawn chance per call is level × 0.3, so a full flame adds a spark on about 30% of
            // frames and an empty one never does.
            if (_random.NextDouble() < level * 0.3)
            {
                // Diameter ranges from 3.52 to 10.56.
                double size = (0.8 + _random.NextDouble() * 1.6) * 4.4;
                var spark = new Spark
                {
                    X = 205 + _random.NextDouble() * 50,
                    Y = 150 - _random.NextDouble() * 50 * level,
                    Vx = (_random.NextDouble() - 0.5) * 0.3,
                    Vy = -(0.6 + _random.NextDouble() * 1.1),
                    Life = 1,
                    Shape = new Ellipse { Width = size, Height = size, Fill = SparkBrush, IsHitTestVisible = false }
                };
                Sparks.Children.Add(spark.Shape);
                _sparks.Add(spark);
            }
            // Walking backwards keeps RemoveAt from skipping the next spark.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                var s = _sparks[i];
                s.X += s.Vx + Math.Sin(t * 3 + s.Y) * 0.15;
                s.Y += s.Vy;
                // Life drops 0.012 per call, so a spark lasts 84 updates and fades through
                // Opacity.
                s.Life -= 0.012;
                if (s.Life <= 0) { Sparks.Children.Remove(s.Shape); _sparks.RemoveAt(i); continue; }
                Canvas.SetLeft(s.Shape, s.X - s.Shape.Width / 2);
                Canvas.SetTop(s.Shape, s.Y - s.Shape.Height / 2);
                s.Shape.Opacity = s.Life;
            }
        }

        /// <summary>
        /// A class, not a struct, so changes made through the list entry stick.
        /// </summary>
        sealed class Spark { public Ellipse Shape; public double X, Y, Vx, Vy, Life; }

        void RenderPreview(double percent, string path)
        {
            if (_mode == SetupMode.Uninstall)
            {
                // At 100 or more the uninstall question layout stays as it was.
                if (percent < 100)
                {
                    ConfirmActions.Visibility = Visibility.Collapsed;
                    CornerClose.Visibility = Visibility.Collapsed;
                    BarTrack.Visibility = Visibility.Visible;
                    Headline.Text = percent <= 0 ? Strings.Removed : Strings.Removing;
                    Step.Text = "";
                    // RunAsync ile pay aynı: silinen = 100 − kalan.
                    _removed = 100 - percent;
                }
            }
            else
            {
                // Below 5 shows the preparing text, 100 and above the done text, anything else
                // copying.
                Step.Text = percent >= 100 ? Strings.Done : percent < 5 ? Strings.Preparing : Strings.Copying;
            }
            // Layout is forced so BarTrack.ActualWidth is measured before Draw uses it.
            UpdateLayout();
            Draw(percent / 100.0, 0.7, animate: false);  // t sabit → her zaman aynı kare
            // Forty updates with advancing time fill the frame with sparks already in flight.
            for (int i = 0; i < 40; i++) UpdateSparks(percent / 100.0, i * 0.05);
            UpdateLayout();

            // The DPI scale sizes the PNG in physical pixels; at 150% a 400-wide window gives 600
            // pixels.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var bitmap = new RenderTargetBitmap(
                (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
            // Only Root is rendered, not the window frame.
            bitmap.Render(Root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path)) encoder.Save(stream);
            Close();
        }
    }
}
