/*
 * Shows a dialog offering a newer launcher version. It lists the current and new version numbers,
 * a changelog in the interface language, and the package size. The Update button runs
 * SelfUpdateService's download with progress shown on the bar and status text. When the download
 * succeeds, the dialog ends the whole process. A busy flag blocks a second click, the Later button
 * and closing while the download runs. For a required update the Later button is hidden, and
 * closing the dialog without starting the update shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// True from the Update click until the download fails; it is never cleared on success,
        /// because the process exits.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Set only after the download returns, so that the shutdown that follows is not cancelled
        /// by OnClosing and OnClosed does not act on it.
        /// </summary>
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
            // DisplayVersion is used when it has any non-space text; otherwise LatestVersion is
            // shown.
            NewVersionText.Text = string.IsNullOrWhiteSpace(update.DisplayVersion) ? update.LatestVersion : update.DisplayVersion;
            WhatsNewText.Text = _loc["WhatsNew"];
            UpdateButton.Content = _loc["UpdateLauncherNow"];
            LaterButton.Content = _loc["Later"];
            LaterButton.Visibility = update.Required ? Visibility.Collapsed : Visibility.Visible;
            PackageSizeText.Text = FormatBytes(update.Size);

            var allChanges = new[] { _loc["GenericChange1"], _loc["GenericChange2"], _loc["GenericChange3"] };
            // Only the code "en" selects the English list; every other language gets ChangelogRu.
            // Any language other than English shows the Russian changelog; an empty list falls
            // back to the generic entries.
            var changes = _loc.CurrentLanguageCode == LocalizationService.EnglishLanguageCode ? update.ChangelogEn : update.ChangelogRu;
            // When the chosen list is empty, three generic localized lines are shown instead.
            IEnumerable<string> items = changes.Count > 0 ? changes : allChanges;
            ChangelogList.ItemsSource = items.Select(item => "• " + item);
        }

        /// <summary>
        /// This is an async void event handler, so every failure must be caught here; the catch
        /// block reports the error and makes the buttons usable again.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            SetBusy(true);
            try
            {
                // Progress<T> created on the UI thread posts its reports back to that thread, so
                // the controls can be set directly. The bar value is kept within 0–100, while the
                // text shows the raw percent.
                // Progress captures the UI context when it is created, so this callback runs on
                // the dispatcher and may touch controls.
                var progress = new Progress<OperationProgress>(value =>
                {
                    // Percent is clamped before it reaches the bar, so a value outside 0 to 100
                    // cannot push it past its range.
                    UpdateProgress.Value = Math.Clamp(value.Percent, 0, 100);
                    UpdateStatusText.Text = _loc.Format("DownloadingLauncherProgress",
                        FormatBytes(value.BytesDone), FormatBytes(value.BytesTotal), value.Percent);
                });
                await _service.DownloadAndRestartAsync(_update, progress, System.Threading.CancellationToken.None);
                // This must be set before Shutdown closes the window; otherwise OnClosing would
                // see _busy and cancel the close.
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
            if (!_busy) Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While a download runs and has not finished, every close request is refused.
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
            // If a required update is closed without being started, the whole launcher stops.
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
        internal static string FormatBytes(long value)
        {
            string[] suffixes = { "B", "KB", "MB", "GB" };
            double number = value;
            int i = 0;
            // The value is divided by 1024 until it is below 1024 or reaches GB. Example:
            // 1,572,864 → 1536 → 1.5, shown as "1.5 MB". A value of 1000 stays "1000 B", and
            // amounts beyond GB stay in GB, such as "2048 GB".
            while (number >= 1024 && i < suffixes.Length - 1) { number /= 1024; i++; }
            return $"{number:0.#} {suffixes[i]}";
        }
    }
}
