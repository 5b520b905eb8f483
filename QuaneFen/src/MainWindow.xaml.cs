/*
 * A WPF installer window in which the user picks a language, an install folder and whether to add
 * a desktop shortcut, then runs the installation. Every language change goes through
 * SelectLanguage, which reloads the localization, syncs the combo box and rewrites all visible
 * text. The install runs on a worker thread and reports progress back to the UI. On success the
 * window offers to start the launcher and then closes. On failure it shows the error and
 * re-enables the controls.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace QuaneFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// False while SelectLanguage sets the combo's index itself, so the SelectionChanged handler
    /// that this raises does not call SelectLanguage again.
    /// </summary>
    private bool _languageComboReady;
    private readonly InstallerLocalization _localization = new();

    public MainWindow()
    {
        InitializeComponent();
        InstallPathTextBox.Text = InstallerService.DefaultInstallDirectory;
        SelectLanguage(InstallerLocalization.Russian);
        // The constructor applies Russian and goes straight to the installer panel, so the
        // language choice panel stays hidden unless something else shows it.
        LanguageChoicePanel.Visibility = Visibility.Collapsed;
        InstallerPanel.Visibility = Visibility.Visible;
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            SelectLanguage(element.Tag?.ToString());
            LanguageChoicePanel.Visibility = Visibility.Collapsed;
            InstallerPanel.Visibility = Visibility.Visible;
        }
    }

    private void SelectLanguage(string? language)
    {
        _localization.Load(language);
        _languageComboReady = false;
        // Index 1 is used for English and 0 for any other code, so the combo matches the language
        // that was actually loaded.
        LanguageComboBox.SelectedIndex = _localization.LanguageCode == InstallerLocalization.English ? 1 : 0;
        _languageComboReady = true;
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = _localization["WindowTitle"];
        HeaderText.Text = _localization["Header"];
        InstallFolderLabel.Text = _localization["InstallFolder"];
        BrowseButton.Content = _localization["Browse"];
        DesktopShortcutCheckBox.Content = _localization["DesktopShortcut"];
        SameFolderHintText.Text = _localization["SameFolderHint"];
        VersionText.Text = _localization["Version"];
        CancelButton.Content = _localization["Cancel"];
        InstallButton.Content = _localization["Install"];
        LanguageLabel.Text = _localization["Language"];
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_languageComboReady && LanguageComboBox.SelectedItem is ComboBoxItem item)
        {
            SelectLanguage(item.Tag?.ToString());
        }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = _localization["ChooseFolderTitle"],
            InitialDirectory = Directory.Exists(InstallPathTextBox.Text)
                ? InstallPathTextBox.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            InstallPathTextBox.Text = dialog.FolderName;
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        StatusText.Text = _localization["Installing"];

        // Both inputs are read on the UI thread before Task.Run, because WPF controls cannot be
        // accessed from the worker thread.
        var installPath = InstallPathTextBox.Text;
        var createDesktopShortcut = DesktopShortcutCheckBox.IsChecked == true;

        try
        {
            // Progress<T> captures the UI synchronization context at creation, so each reported
            // value updates the bar on the UI thread.
            var progress = new Progress<double>(value => InstallProgress.Value = value);
            await System.Threading.Tasks.Task.Run(() =>
                InstallerService.Install(installPath, createDesktopShortcut, _localization.LanguageCode, progress));

            // The bar is set to 100 whatever value the worker last reported.
            InstallProgress.Value = 100;
            StatusText.Text = _localization["Installed"];

            var result = MessageBox.Show(
                this,
                _localization["LaunchQuestion"],
                "Lansavo Launcher",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                InstallerService.StartLauncher(installPath);
            }

            // The window closes after success whether or not the launcher was started.
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, _localization["ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            // Controls are re-enabled only on failure, so the user can change the inputs and try
            // again.
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SetBusy(bool busy)
    {
        InstallButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        DesktopShortcutCheckBox.IsEnabled = !busy;
        LanguageComboBox.IsEnabled = !busy;
        BrowseButton.IsEnabled = !busy;
        InstallPathTextBox.IsEnabled = !busy;
    }
}
