/*
 * Runs one-shot command-line commands first and exits if one of them handles the arguments.
 * Otherwise it uses a named mutex so only the first copy keeps running. A later copy signals the
 * first copy over a second name and then shuts down. The first copy listens for that signal and
 * restores its main window on the UI thread. If the signal arrives before the window exists, a
 * flag holds it until the window has been shown.
 */
using System;
using System.Windows;
using System.Threading;
using GaldaDex.Services;

namespace GaldaDex
{
    public partial class App : Application
    {
        /// <summary>
        /// Owned by the first instance for the whole run, and released in OnExit; it is null in a
        /// copy that found another one running.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        private SingleInstanceActivation? _activation;
        /// <summary>
        /// Set when an activation signal arrives while MainWindow is still null, so OnStartup can
        /// restore the window right after showing it.
        /// </summary>
        private bool _activationPending;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Prevent abrupt silent close — show errors instead
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.Message, "GaldaDex", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message is
                // shown.
                args.Handled = true;
            };
            base.OnStartup(e);
            // These commands are checked before the mutex, so they run even while another copy
            // holds it.
            // Uninstall and update commands are handled before the single-instance check, so they
            // run even while another copy holds the mutex.
            if (LauncherInstallationService.TryRunUninstallCommand(e.Args))
            {
                Shutdown();
                return;
            }
            if (SelfUpdateService.TryApplyUpdateCommand(e.Args))
            {
                Shutdown();
                // Shutdown only asks the application to end; Environment.Exit(0) ends the process
                // at once, so no later startup code runs.
                // Exit here ends the process at once instead of waiting for the dispatcher to wind
                // down after Shutdown.
                Environment.Exit(0);
                return;
            }
            SelfUpdateService.TryScheduleCleanup(e.Args);

            // With initiallyOwned true, firstLaunch is true only when this call created the mutex,
            // and this thread then owns it.
            // Creating the mutex with initial ownership tells whether this is the first copy; the
            // name is per session, so each signed-in user gets one launcher.
            _singleInstanceMutex = new Mutex(true, "Local\\Veldanor.GaldaDex.SingleInstance", out var firstLaunch);
            if (!firstLaunch)
            {
                // The second copy must hand foreground rights to the running copy before
                // signalling, or Windows may refuse to bring that window to the front.
                SingleInstanceActivation.AllowExistingWindowToActivate();
                SingleInstanceActivation.Signal("Local\\Veldanor.GaldaDex.Activate");
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                Shutdown();
                return;
            }

            // BeginInvoke moves the callback onto the UI thread, because it reads and restores
            // MainWindow.
            // The signal can arrive before the main window exists; the flag records it so the
            // window is restored right after it is shown.
            _activation = new SingleInstanceActivation(() => Dispatcher.BeginInvoke(() =>
            {
                if (MainWindow == null)
                {
                    _activationPending = true;
                    return;
                }
                SingleInstanceActivation.Restore(MainWindow);
            }), "Local\\Veldanor.GaldaDex.Activate");

            // Any maintenance failure is ignored, so it never stops the window from opening.
            // Startup self-heal must never block the launcher itself.
            try { LauncherInstallationService.EnsureInstalledMaintenance(); } catch { }
            MainWindow = new MainWindow();
            MainWindow.Show();
            if (_activationPending)
                SingleInstanceActivation.Restore(MainWindow);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _activation?.Dispose();
            // ReleaseMutex throws when this thread does not own the mutex; that case is ignored so
            // Dispose and base.OnExit still run.
            // ReleaseMutex throws if this thread does not own the mutex; that failure is ignored
            // so exit still disposes it.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
