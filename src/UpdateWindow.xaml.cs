using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace HearthLayer.Setup
{
    /// <summary>The visible in-app update: a bar while the payload installs, then the app starts again.</summary>
    public partial class UpdateWindow : Window
    {
        readonly UpdateRequest _request;

        internal UpdateWindow(UpdateRequest request)
        {
            _request = request;
            InitializeComponent();
            Headline.Text = Strings.Updating;
            CloseButton.Content = Strings.Close;
            Loaded += OnLoaded;
        }

        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The window is up, so the app can quit now; App does this itself only when hidden.
            _request.SignalReady();
            var progress = new Progress<double>(percent => BarFill.Width = BarTrack.ActualWidth * percent / 100);
            try
            {
                await Updater.RunAsync(_request, progress);
                BarFill.Width = BarTrack.ActualWidth;
                Headline.Text = Strings.Starting;
                await Task.Delay(1200);
                Close();
            }
            catch (Exception ex)
            {
                Headline.Text = Strings.UpdateFailed;
                Step.Text = ex.Message;
                BarTrack.Visibility = Visibility.Collapsed;
                CloseButton.Visibility = Visibility.Visible;
            }
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
        void OnDrag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
