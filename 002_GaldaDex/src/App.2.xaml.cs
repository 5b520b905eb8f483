using System.Net.Http;
using System.Windows;

namespace GaldaDex
{
    public partial class App : Application
    {
        private Mutex? _singleInstanceMutex;
        private Services.SingleInstanceActivation? _activation;
        private bool _activationPending;

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.Message, "GaldaDex", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            base.OnStartup(e);
            // Uninstall and update commands are handled before the single-instance check, so they
            // run even while another copy holds the mutex.
            if (Services.LauncherInstallationService.TryRunUninstallCommand(e.Args))
            {
                Shutdown();
                return;
            }

            if (Services.SelfUpdateService.TryApplyUpdateCommand(e.Args))
            {
                Shutdown();
                // Exit here ends the process at once instead of waiting for the dispatcher to wind
                // down after Shutdown.
                Environment.Exit(0);
                return;
            }

            Services.SelfUpdateService.TryScheduleCleanup(e.Args);
            // Creating the mutex with initial ownership tells whether this is the first copy; the
            // name is per session, so each signed-in user gets one launcher.
            _singleInstanceMutex = new Mutex(true, "Local\\Veldanor.GaldaDex.SingleInstance", out var newInstanceOwnsMutex);
            if (!newInstanceOwnsMutex)
            {
                // The second copy must hand foreground rights to the running copy before
                // signalling, or Windows may refuse to bring that window to the front.
                Services.SingleInstanceActivation.AllowExistingWindowToActivate();
                Services.SingleInstanceActivation.Signal("Local\\Veldanor.GaldaDex.Activate");
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                Shutdown();
                return;
            }

            // The signal can arrive before the main window exists; the flag records it so the
            // window is restored right after it is shown.
            _activation = new Services.SingleInstanceActivation(() => Dispatcher.BeginInvoke(() =>
            {
                if (MainWindow is null)
                {
                    _activationPending = true;
                    return;
                }

                Services.SingleInstanceActivation.Restore(MainWindow);
            }), "Local\\Veldanor.GaldaDex.Activate");

            try
            {
                Services.LauncherInstallationService.EnsureInstalledMaintenance();
            }
            catch
            {
                // Startup self-heal must never block the launcher itself.
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
            if (_activationPending)
                Services.SingleInstanceActivation.Restore(MainWindow);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _activation?.Dispose();
            // ReleaseMutex throws if this thread does not own the mutex; that failure is ignored
            // so exit still disposes it.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
