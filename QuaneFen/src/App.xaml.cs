/*
 * Chooses one of three startup modes from the command line and the executable name. A hidden
 * uninstall worker runs when "--uninstall-worker" is followed by two values, the second being an
 * integer parent process id. A user-facing uninstall runs when the program is named Uninstall or
 * is given "--uninstall". Otherwise the setup window opens. Both uninstall modes call Shutdown
 * once InstallerService returns, so no window is shown.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Windows;
using Application = System.Windows.Application;

namespace QuaneFen;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var workerArgumentIndex = Array.FindIndex(e.Args, arg => arg.Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase));
        if (workerArgumentIndex >= 0
            && e.Args.Length > workerArgumentIndex + 2
            && int.TryParse(e.Args[workerArgumentIndex + 2], out var parentProcessId))
        {
            // An optional third value after the flag becomes the request path, and it is null when
            // absent. With "--uninstall-worker X 42 R", index+1 is X, 42 parses as the parent id,
            // and R becomes the request path.
            var requestPath = e.Args.Length > workerArgumentIndex + 3 ? e.Args[workerArgumentIndex + 3] : null;
            InstallerService.RunUninstallWorker(e.Args[workerArgumentIndex + 1], parentProcessId, requestPath);
            Shutdown();
            return;
        }

        // Environment.ProcessPath can be null, so an empty string is used instead; its empty name
        // never matches "Uninstall".
        var executableName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (executableName.Equals("Uninstall", StringComparison.OrdinalIgnoreCase)
            || e.Args.Any(arg => arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            InstallerService.BeginUninstall();
            Shutdown();
            return;
        }

        var window = new MainWindow();
        window.Show();
    }
}
