/*
 * The launcher's main screen. At start it loads the settings, the saved state and the language,
 * offers a launcher update, cleans up the game folder, then shows the server status, restores the
 * saved session and reads the manifest to choose the main button: Install, Update, Repair or Play.
 * Install, update and repair report into a download footer whose button pauses and resumes the
 * download. Play checks the game components and starts the game. Every text is set from code, so a
 * language switch sets them all again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GaldaDex.Models;
using GaldaDex.Services;

namespace GaldaDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once when the window is created; the manifest client, the self-update service and
        /// each GameService all read this same settings object.
        /// </summary>
        private readonly LauncherSettings _settings = LauncherSettings.Load();
        private readonly LauncherStateService _stateService = new();
        /// <summary>
        /// Loaded once in the constructor; language, game path and session token changes all modify
        /// this one object and save it back through _stateService.
        /// </summary>
        private readonly LauncherState _state;
        private readonly LocalizationService _loc = new();
        private readonly ManifestClient _client;
        /// <summary>
        /// The footer controls are built in code and handed to CompactDownloadFooter.Create in the
        /// constructor; ShowProgress and PauseButton_Click update them later.
        /// </summary>
        private readonly TextBlock _footerPath = new();
        private readonly Button _footerPause = new();
        private readonly TextBlock _footerBytes = new();
        private readonly TextBlock _footerSpeed = new();
        private readonly TextBlock _footerPercentText = new();
        /// <summary>
        /// The range 0 to 100 matches the clamped percent that ShowProgress writes into it.
        /// </summary>
        private readonly ProgressBar _footerProgress = new() { Minimum = 0, Maximum = 100 };
        /// <summary>
        /// Read at call time by every VersionService, ArchiveUpdateService and GameService, so a
        /// folder chosen with Browse applies to the next action.
        /// </summary>
        private string _gameRoot;
        private RemoteManifest? _manifest;
        /// <summary>
        /// Tells a failed manifest request apart from one still loading while _manifest is null, so
        /// the main button shows ManifestUnavailable rather than Loading.
        /// </summary>
        private bool _manifestFailed;
        /// <summary>
        /// Set by ChooseAction only when a manifest is loaded; until then the main button stays
        /// disabled, so this value is not used.
        /// </summary>
        private ClientPrimaryAction _action;
        private ServerStatus? _status;
        /// <summary>
        /// _status is null both before the request and after it fails; this flag tells ShowStatus
        /// which case holds, checking or offline.
        /// </summary>
        private bool _statusLoaded;
        /// <summary>
        /// Null means signed out; ShowAccount picks the visible panel from it, and PlayAsync
        /// refuses to launch while it is null.
        /// </summary>
        private string? _userName;
        /// <summary>
        /// Not null only while RunClientOperationAsync runs; PauseButton_Click ignores clicks when
        /// it is null.
        /// </summary>
        private DownloadPauseController? _pause;
        private bool _busy;
        /// <summary>
        /// Stays false until the index below is set from the saved language, so
        /// LanguageComboBox_SelectionChanged does not reload and save the language for that first
        /// selection.
        /// </summary>
        private bool _languageReady;

        public MainWindow()
        {
            InitializeComponent();
            // The state is loaded before the language, because the saved language code decides
            // which texts _loc loads.
            _state = _stateService.Load();
            _loc.Load(_state.Language);
            _client = new ManifestClient(_settings);
            // The setup program tells users the client may share the launcher's folder, so that
            // is the default.
            _gameRoot = string.IsNullOrWhiteSpace(_state.GamePath)
                ? Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)
                : _state.GamePath;
            GameFolderText.Text = _gameRoot;
            // Index 1 is English and index 0 is used for every other language code.
            LanguageComboBox.SelectedIndex = _loc.CurrentLanguageCode == LocalizationService.EnglishLanguageCode ? 1 : 0;
            _languageReady = true;
            _footerPause.Click += PauseButton_Click;
            FooterHost.Child = CompactDownloadFooter.Create(_footerPath, _footerPause, _footerBytes, _footerSpeed,
                new Border { Child = _footerPercentText }, _footerProgress);
            // At this point _statusLoaded is false and _manifest is null, so the status reads
            // ServerChecking and the main button reads Loading.
            ApplyTexts();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The same service instance goes to the update dialog, which runs the download with
            // it.
            var selfUpdate = new SelfUpdateService(_settings);
            LauncherUpdateInfo? update = null;
            // A failed check leaves the current launcher running; the status below shows whether
            // the server answers.
            try { update = await selfUpdate.CheckForUpdateAsync(CancellationToken.None); } catch { }
            // update is null both when no update is offered and when the check threw.
            if (update is not null)
            {
                var window = new LauncherUpdateWindow(_loc, selfUpdate, update) { Owner = this };
                window.ShowDialog();
                // Closing a required update shuts the launcher down.
                if (update.Required && !window.UpdateStarted) return;
            }

            // The leftover-file sweep moves files in the game folder, so it ends before the main
            // button can start an install there.
            CrashReportCleanup.TryRun(_gameRoot);
            // Copied into a local so the background cleanup uses the folder chosen now, even if
            // _gameRoot changes before it finishes.
            var root = _gameRoot;
            // Task.Run keeps the cleanup off the UI thread, so the window stays responsive while
            // it runs.
            await Task.Run(() => ClientCleanupService.TryRun(root));

            // A failed request leaves _status null; with _statusLoaded then set, ShowStatus
            // reports the server as offline.
            try { _status = await _client.GetStatusAsync(CancellationToken.None); } catch { }
            _statusLoaded = true;
            ShowStatus();
            // The session is checked before the manifest is requested, so the account panel
            // updates without waiting for the manifest.
            await RestoreSessionAsync();
            // On failure _manifest stays null, and ChooseAction leaves the main button disabled
            // with the ManifestUnavailable text.
            try { _manifest = await _client.GetManifestAsync(CancellationToken.None); } catch { _manifestFailed = true; }
            ChooseAction();
        }

        private async Task RestoreSessionAsync()
        {
            // Without a saved token there is nothing to check; the account panel keeps the
            // signed-out view shown at construction.
            if (string.IsNullOrEmpty(_state.SessionToken)) return;
            try
            {
                var session = await _client.CheckSessionAsync(_state.SessionToken, CancellationToken.None);
                // A session the server reports as not authenticated is cleared, so the next start
                // does not send that token again.
                if (session.Authenticated) _userName = session.UserName;
                else SaveToken(null);
            }
            catch (LauncherApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // An Unauthorized answer means the server rejected the token, so it is dropped
                // just like an unauthenticated session.
                SaveToken(null);
            }
            // A server that fails or cannot be reached proves nothing about the token, so it is kept
            // for the next start.
            catch { }
            ShowAccount();
        }

        /// <summary>
        /// Sets every visible text from the current language; called again after a language switch
        /// and from ChooseAction.
        /// </summary>
        private void ApplyTexts()
        {
            LanguageLabel.Text = _loc["Language"];
            LoginLabel.Text = _loc["Login"];
            PasswordLabel.Text = _loc["Password"];
            SignInButton.Content = _loc["SignIn"];
            RegisterButton.Content = _loc["Register"];
            SignOutButton.Content = _loc["SignOut"];
            GameFolderLabel.Text = _loc["GameFolder"];
            BrowseButton.Content = _loc["Browse"];
            WebsiteButton.Content = _loc["Website"];
            ComponentsButton.Content = _loc["Components"];
            // Follows the live pause state, so switching language during a paused download still
            // shows Resume.
            _footerPause.Content = _loc[_pause?.IsPaused == true ? "ResumeDownload" : "PauseDownload"];
            ShowStatus();
            ShowAccount();
            // The key is built from the enum name, so ClientPrimaryAction.Play looks up
            // ActionPlay.
            MainButton.Content = _manifest is not null
                ? _loc["Action" + _action]
                : _loc[_manifestFailed ? "ManifestUnavailable" : "Loading"];
        }

        private void ShowStatus()
        {
            if (_status is null)
            {
                StatusText.Text = _loc[_statusLoaded ? "ServerOffline" : "ServerChecking"];
                return;
            }
            // Maintenance is checked first, so a server that reports both maintenance and online
            // is shown as under maintenance.
            var state = _status.Maintenance ? "ServerMaintenance" : _status.ServerOnline ? "ServerOnline" : "ServerOffline";
            StatusText.Text = _loc[state] + " · " + _loc.Format("PlayersOnline", _status.OnlineNow, _status.Online24h);
        }

        private void ShowAccount()
        {
            SignInPanel.Visibility = _userName is null ? Visibility.Visible : Visibility.Collapsed;
            SignedInPanel.Visibility = _userName is null ? Visibility.Collapsed : Visibility.Visible;
            UserNameText.Text = _userName is null ? "" : _loc.Format("SignedInAs", _userName);
        }

        private void ChooseAction()
        {
            if (_manifest is not null)
            {
                // A new VersionService is created each time, so the state is read again from the
                // current folder.
                var version = new VersionService(_gameRoot);
                var installed = version.ReadState(_manifest.ClientVersion);
                var target = Normalize(_manifest.UpdateVersion);
                // A client is its base version and the update on top of it, as IsCurrent compares them.
                _action = ClientActionPolicy.Determine(
                    version.HasTrustedMarker,
                    installed.ClientVersion + "/" + Normalize(installed.UpdateVersion),
                    _manifest.ClientVersion + "/" + target,
                    !version.IsUpdateChainComplete(_manifest.ClientVersion, target));
            }
            // Without a manifest the button stays disabled, whatever _action holds.
            MainButton.IsEnabled = !_busy && _manifest is not null;
            ApplyTexts();
        }

        /// <summary>
        /// Null, empty or blank becomes "0" and other text is trimmed, so " 5 " gives "5" and a
        /// missing update version compares equal to "0".
        /// </summary>
        private static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? "0" : value.Trim();

        /// <summary>
        /// Only the main, components and browse buttons are locked; language and sign-in controls
        /// stay usable while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            MainButton.IsEnabled = !busy && _manifest is not null;
            ComponentsButton.IsEnabled = !busy;
            BrowseButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Saves the whole state file, so the language and game path are written again along with
        /// the token.
        /// </summary>
        private void SaveToken(string? token)
        {
            _state.SessionToken = token;
            _stateService.Save(_state);
        }

        private void ShowError(string message) =>
            MessageBox.Show(this, message, _loc["Error"], MessageBoxButton.OK, MessageBoxImage.Error);

        /// <summary>
        /// API errors show the server message and its numeric status, such as 503; any other
        /// exception shows only its message.
        /// </summary>
        private void ShowFailure(Exception ex) => ShowError(ex is LauncherApiException api
            ? _loc.Format("ServerError", api.Message, (int)api.StatusCode)
            : _loc.Format("OperationFailed", ex.Message));

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_languageReady || LanguageComboBox.SelectedItem is not ComboBoxItem item) return;
            // _state.Language below stores the code _loc actually loaded, not the raw tag, so a
            // null tag still saves a valid code.
            _loc.Load(item.Tag?.ToString());
            _state.Language = _loc.CurrentLanguageCode;
            _stateService.Save(_state);
            ApplyTexts();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // If the saved folder no longer exists, the dialog opens in the launcher's folder
            // instead.
            var dialog = new OpenFolderDialog
            {
                Title = _loc["ChooseGameFolder"],
                InitialDirectory = Directory.Exists(_gameRoot) ? _gameRoot : AppContext.BaseDirectory,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true) return;
            _gameRoot = dialog.FolderName;
            _state.GamePath = _gameRoot;
            _stateService.Save(_state);
            GameFolderText.Text = _gameRoot;
            // ChooseAction rereads the installed version from the new folder, so the main button
            // matches it at once.
            ChooseAction();
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole request so a second click cannot send another sign-in.
            SignInButton.IsEnabled = false;
            try
            {
                var auth = await _client.SignInAsync(LoginTextBox.Text, PasswordInput.Password, CancellationToken.None);
                SaveToken(auth.Token);
                _userName = auth.UserName;
                // The password is cleared only on success; after a failure it stays in the box for
                // another try.
                PasswordInput.Clear();
                ShowAccount();
            }
            catch (Exception ex)
            {
                ShowFailure(ex);
            }
            finally
            {
                SignInButton.IsEnabled = true;
            }
        }

        private async void SignOutButton_Click(object sender, RoutedEventArgs e)
        {
            // The token is read before SaveToken clears it, so the server can still be told which
            // session to end.
            var token = _state.SessionToken;
            // The local session ends even when the server cannot be told.
            SaveToken(null);
            _userName = null;
            ShowAccount();
            if (string.IsNullOrEmpty(token)) return;
            try { await _client.SignOutAsync(token, CancellationToken.None); }
            catch (Exception ex) { ShowFailure(ex); }
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e) => GameService.OpenUrl(_settings.WebsiteUrl);

        private void RegisterButton_Click(object sender, RoutedEventArgs e) => GameService.OpenUrl(_settings.RegisterUrl);

        private async void MainButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _manifest is null) return;
            if (_action == ClientPrimaryAction.Play) await PlayAsync();
            else await RunClientOperationAsync(_manifest);
        }

        private async Task RunClientOperationAsync(RemoteManifest manifest)
        {
            var version = new VersionService(_gameRoot);
            var service = new ArchiveUpdateService(_gameRoot, _client, version);
            // Kept in the field for the pause button and in a local that is passed to the service
            // for this run.
            var pause = _pause = new DownloadPauseController();
            // Created on the UI thread, so reports reach ShowProgress on that thread and may set
            // the footer controls.
            var progress = new Progress<OperationProgress>(ShowProgress);
            // Resets the footer to zero before the first report, so figures from an earlier run
            // are not shown.
            ShowProgress(new OperationProgress(0, ""));
            _footerPause.Content = _loc["PauseDownload"];
            FooterHost.Visibility = Visibility.Visible;
            SetBusy(true);
            try
            {
                // Repair reconciles the existing files; Update applies only the updates when no
                // base install is needed; every other case, including an Update that needs the
                // base, runs a full install.
                if (_action == ClientPrimaryAction.Repair)
                {
                    await service.ReconcileExistingClientAsync(manifest, progress, pause, CancellationToken.None);
                    // The repair has just checked every file that the chain ships.
                    version.MarkUpdateChainComplete(manifest.ClientVersion, Normalize(manifest.UpdateVersion));
                }
                else if (_action == ClientPrimaryAction.Update &&
                         !ClientVersionPolicy.RequiresBaseInstall(version.ReadState(manifest.ClientVersion), manifest))
                    await service.ApplyUpdatesAsync(manifest, progress, pause, CancellationToken.None);
                else
                    await service.InstallCurrentAsync(manifest, progress, pause, CancellationToken.None);
            }
            catch (Exception ex)
            {
                ShowFailure(ex);
            }
            finally
            {
                // Runs after success or failure: pause clicks are ignored again, the footer hides,
                // and ChooseAction rereads the folder so the button shows the new state.
                _pause = null;
                FooterHost.Visibility = Visibility.Collapsed;
                SetBusy(false);
                ChooseAction();
            }
        }

        private void ShowProgress(OperationProgress value)
        {
            // Message is a localization key; an empty message leaves the path line blank.
            _footerPath.Text = string.IsNullOrEmpty(value.Message) ? "" : _loc[value.Message];
            // Byte and speed lines are shown only when their values are positive.
            _footerBytes.Text = value.BytesTotal > 0
                ? _loc.Format("DownloadedBytes", LauncherUpdateWindow.FormatBytes(value.BytesDone), LauncherUpdateWindow.FormatBytes(value.BytesTotal)) : "";
            _footerSpeed.Text = value.BytesPerSecond > 0
                ? _loc.Format("DownloadSpeed", LauncherUpdateWindow.FormatBytes((long)value.BytesPerSecond)) : "";
            // The percent is clamped and then rounded, so 104.6 shows 100% and 45.6 shows 46%.
            _footerPercentText.Text = $"{Math.Clamp(value.Percent, 0, 100):0}%";
            _footerProgress.Value = Math.Clamp(value.Percent, 0, 100);
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pause is null) return;
            if (_pause.IsPaused) _pause.Resume();
            else _pause.Pause();
            // The text is set from IsPaused after the toggle, so it always names the next action
            // the button will take.
            _footerPause.Content = _loc[_pause.IsPaused ? "ResumeDownload" : "PauseDownload"];
        }

        private async Task PlayAsync()
        {
            if (_userName is null)
            {
                ShowError(_loc["SignInRequired"]);
                return;
            }
            SetBusy(true);
            try
            {
                var state = GamePrerequisites.Check();
                // When components are unhealthy, the dialog must end with them healthy, or the
                // launch is skipped; the return still passes through finally.
                if (!state.Healthy && !await ShowComponentsAsync(state)) return;
                await new GameService(_gameRoot, _settings).LaunchAsync(CancellationToken.None);
            }
            catch (GameInstanceLimitException ex) { ShowError(_loc.Format("GameInstanceLimit", ex.MaximumInstances)); }
            catch (BlockedDriverException ex)
            {
                ShowError(_loc.Format("BlockedDriver", ex.DriverName, string.Join(", ", ex.Services)));
            }
            catch (EasyAntiCheatInstallException ex) { ShowError(_loc.Format("EasyAntiCheatInstallFailed", ex.Message)); }
            catch (LegacyGamePathException ex) { ShowError(_loc.Format("LegacyGamePath", ex.GamePath)); }
            catch (GameLaunchException ex)
            {
                // When no native error code is present, a dash is shown in its place.
                ShowError(_loc.Format("GameLaunchFailed", ex.ExecutablePath, ex.NativeErrorCode?.ToString() ?? "-"));
            }
            catch (Exception ex) { ShowFailure(ex); }
            finally { SetBusy(false); }
        }

        private async void ComponentsButton_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            // Components are checked again on each click, so the dialog shows the current state.
            try { await ShowComponentsAsync(GamePrerequisites.Check()); }
            catch (Exception ex) { ShowFailure(ex); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Runs the install the dialog asks for and tells whether the components are healthy
        /// afterwards.
        /// </summary>
        private async Task<bool> ShowComponentsAsync(GamePrerequisites.State state)
        {
            // The dialog receives only a Russian flag, so every other language code counts as not
            // Russian.
            var russian = _loc.CurrentLanguageCode == LocalizationService.RussianLanguageCode;
            var dialog = new PrerequisiteDialog(state, russian) { Owner = this };
            dialog.ShowDialog();
            // Closing the dialog without asking for an install returns the health as it was, so
            // PlayAsync stops when components are missing.
            if (!dialog.InstallRequested) return state.Healthy;
            // On a healthy state the dialog offers a repair, which installs every component again.
            state = await GamePrerequisites.InstallMissingAsync(_gameRoot,
                state.Healthy ? new GamePrerequisites.State(null, null, false) : state, CancellationToken.None);
            // Problems still present after the install are listed, separated by commas.
            if (!state.Healthy) ShowError(_loc.Format("ComponentsMissing", string.Join(", ", state.Problems)));
            return state.Healthy;
        }
    }
}
