using System.ComponentModel;
using System.Windows;
using GaldaDex.Models;
using GaldaDex.Services;

namespace GaldaDex
{
    public partial class LauncherUpdateWindow : Window
    {
        private readonly LocalizationService _loc;
        private readonly SelfUpdateService _service;
        private readonly LauncherUpdateInfo _update;
        private bool _busy;
        public bool UpdateStarted { get; private set; }

        public LauncherUpdateWindow(LocalizationService loc, SelfUpdateService service, LauncherUpdateInfo update)
        {
            InitializeComponent();
            _loc = loc;
            _service = service;
            _update = update;

            Title = _loc["LauncherUpdateTitle"];
            TitleText.Text = _loc["LauncherUpdateAvailable"];
            SubtitleText.Text = _loc[update.Required ? "LauncherUpdateRequired" : "LauncherUpdateSubtitle"];
            CurrentVersionLabel.Text = _loc["CurrentLauncherVersion"];
            CurrentVersionText.Text = service.CurrentVersion;
            NewVersionLabel.Text = _loc["NewLauncherVersion"];
            NewVersionText.Text = string.IsNullOrWhiteSpace(update.DisplayVersion)
                ? update.LatestVersion
                : update.DisplayVersion;
            WhatsNewText.Text = _loc["WhatsNew"];
            UpdateButton.Content = _loc["UpdateLauncherNow"];
            LaterButton.Content = _loc["Later"];
            LaterButton.Visibility = update.Required ? Visibility.Collapsed : Visibility.Visible;
            PackageSizeText.Text = FormatBytes(update.Size);

            string[] fallback =
            {
                _loc["GenericChange1"],
                _loc["GenericChange2"],
                _loc["GenericChange3"]
            };
            // Any language other than English shows the Russian changelog; an empty list falls
            // back to the generic entries.
            var changes = _loc.CurrentLanguageCode == "en" ? update.ChangelogEn : update.ChangelogRu;
            ChangelogList.ItemsSource = (changes.Count > 0 ? changes : fallback)
                .Select(item => "• " + item);
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;

            SetBusy(true);
            try
            {
                // Progress captures the UI context when it is created, so this callback runs on
                // the dispatcher and may touch controls.
                var progress = new Progress<OperationProgress>(value =>
                {
                    // Percent is clamped before it reaches the bar, so a value outside 0 to 100
                    // cannot push it past its range.
                    UpdateProgress.Value = Math.Clamp(value.Percent, 0, 100);
                    UpdateStatusText.Text = _loc.Format("DownloadingLauncherProgress", FormatBytes(value.BytesDone), FormatBytes(value.BytesTotal), value.Percent);
                });
                await _service.DownloadAndRestartAsync(_update, progress, CancellationToken.None);
                // UpdateStarted is set before Shutdown so that OnClosing lets the busy window
                // close and OnClosed does not treat it as a declined required update.
                UpdateStarted = true;
                UpdateStatusText.Text = _loc["ApplyingLauncherUpdate"];
                Application.Current.Shutdown();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = _loc.Format("LauncherUpdateFailed", ex.Message);
                MessageBox.Show(this, UpdateStatusText.Text, _loc["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                SetBusy(false);
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // While a download runs, the window cannot be closed, so the update cannot be
            // abandoned halfway.
            if (_busy && !UpdateStarted)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing a required update without starting it ends the application, so the launcher
            // cannot keep running on the old version.
            if (_update.Required && !UpdateStarted)
                Application.Current.Shutdown();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            UpdateButton.IsEnabled = !busy;
            LaterButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Divides by 1024 until under 1024 or GB is reached, with at most one decimal: 1536 gives
        /// "1.5 KB", 5368709120 gives "5 GB".
        /// </summary>
        private static string FormatBytes(long value)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double number = value;
            int unit = 0;
            while (number >= 1024 && unit < units.Length - 1)
            {
                number /= 1024;
                unit++;
            }
            return $"{number:0.#} {units[unit]}";
        }
    }
}
