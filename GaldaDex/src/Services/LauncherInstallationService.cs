/*
 * The same executable runs as the launcher, as its Uninstall.exe copy, or as a temporary uninstall
 * worker, depending on its file name and arguments. TryRunUninstallCommand sends worker arguments
 * to RunUninstallWorker, and sends the Uninstall file name or the --uninstall flag to
 * BeginUninstall. BeginUninstall asks for confirmation and stops launchers running from the
 * install folder. It then copies itself to a fresh temp folder and starts that copy with the
 * folder, its own process id and the language. The worker waits for that parent to exit, removes
 * files, shortcuts, the registry entry and local data, then schedules its own deletion at reboot.
 * EnsureInstalledMaintenance, running as GaldaDex.exe, keeps Uninstall.exe matching the launcher
 * and rewrites the shortcut and the uninstall registry entry.
 */
using System.Runtime.InteropServices;

namespace GaldaDex.Services;

public static class LauncherInstallationService
{
    private const string ProductName = "GaldaDex";
    private const string LauncherFileName = "GaldaDex.exe";
    private const string UninstallerFileName = "Uninstall.exe";
    private const string UninstallShortcutFileName = "Uninstall GaldaDex.lnk";
    private const string UninstallWorkerCommand = "--uninstall-worker";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaldaDex";

    [Flags]
    private enum MoveFileFlags : uint
    {
        DelayUntilReboot = 0x00000004
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, MoveFileFlags flags);

    /// <summary>
    /// A true result means this process took an uninstall path. Worker arguments are checked first.
    /// For example, ["--uninstall-worker", "D:\Games\GaldaDex", "4120", "en"] gives directory
    /// "D:\Games\GaldaDex", parent 4120 and language "en". If the id does not parse, the arguments
    /// fall through to the uninstaller check.
    /// </summary>
    public static bool TryRunUninstallCommand(string[] args)
    {
        var workerIndex = Array.FindIndex(args, argument =>
            argument.Equals(UninstallWorkerCommand, StringComparison.OrdinalIgnoreCase));
        if (workerIndex >= 0 && args.Length > workerIndex + 2 && int.TryParse(args[workerIndex + 2], out var processId))
        {
            var language = args.Length > workerIndex + 3 ? args[workerIndex + 3] : null;
            RunUninstallWorker(args[workerIndex + 1], processId, language);
            return true;
        }

        // A null ProcessPath becomes "", which never matches, so only the --uninstall flag can
        // start the uninstall then.
        var isUninstaller = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
            .Equals("Uninstall", StringComparison.OrdinalIgnoreCase);
        if (!isUninstaller && !args.Any(argument => argument.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        BeginUninstall();
        return true;
    }

    /// <summary>
    /// Runs only when the process file is named GaldaDex.exe, so the Uninstall.exe copy and the
    /// temp worker never rewrite the install entries.
    /// </summary>
    public static void EnsureInstalledMaintenance()
    {
        var localization = LoadLocalization();
        var launcherPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(launcherPath) ||
            !Path.GetFileName(launcherPath).Equals(LauncherFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Copying to ".new" and then renaming over Uninstall.exe means a copy that fails partway
        // leaves the existing uninstaller untouched.
        var installDirectory = Path.GetDirectoryName(Path.GetFullPath(launcherPath))
            ?? throw new InvalidOperationException("Launcher directory was not found.");
        CleanupStaleLauncherFiles(installDirectory);
        var uninstallerPath = Path.Combine(installDirectory, UninstallerFileName);
        if (UninstallerNeedsRefresh(launcherPath, uninstallerPath))
        {
            var temporaryUninstallerPath = uninstallerPath + ".new";
            File.Copy(launcherPath, temporaryUninstallerPath, overwrite: true);
            File.Move(temporaryUninstallerPath, uninstallerPath, overwrite: true);
        }

        var programsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            "Programs",
            ProductName
        );
        Directory.CreateDirectory(programsPath);
        // Both the older-named shortcut and the current one are deleted, so only one fresh
        // shortcut remains, with a description in the current language.
        foreach (var legacyShortcutName in new[] { "Удалить GaldaDex.lnk", UninstallShortcutFileName })
        {
            var legacyShortcutPath = Path.Combine(programsPath, legacyShortcutName);
            if (File.Exists(legacyShortcutPath))
            {
                File.Delete(legacyShortcutPath);
            }
        }

        var shortcutPath = Path.Combine(programsPath, UninstallShortcutFileName);
        CreateShortcut(shortcutPath, uninstallerPath, installDirectory, "--uninstall", localization["UninstallShortcut"]);

        var version =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "0.0";
        // The ?. operators skip every write if CreateSubKey returns null.
        using var uninstallKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey);
        uninstallKey?.SetValue("DisplayName", ProductName);
        uninstallKey?.SetValue("DisplayVersion", version);
        uninstallKey?.SetValue("Publisher", "Veldanor");
        uninstallKey?.SetValue("DisplayIcon", launcherPath);
        uninstallKey?.SetValue("InstallLocation", installDirectory);
        // The path is quoted so install folders with spaces still work. The --uninstall flag
        // routes the call to BeginUninstall.
        uninstallKey?.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
        uninstallKey?.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --uninstall");
        uninstallKey?.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        uninstallKey?.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        uninstallKey?.SetValue("Language", localization.CurrentLanguageCode);
    }

    private static void BeginUninstall()
    {
        var localization = LoadLocalization();
        // BaseDirectory ends with a separator; it is trimmed so the worker receives a plain folder
        // path such as "D:\Games\GaldaDex".
        var installDirectory = Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar);
        var answer = System.Windows.MessageBox.Show(
            localization["UninstallLauncherConfirm"],
            ProductName,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning
        );
        if (answer != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        var launcherPath = Environment.ProcessPath
            ?? throw new InvalidOperationException(localization["UninstallLauncherFailed"]);
        // Running launchers are closed first, because Windows will not delete an executable that
        // is still running.
        StopInstalledLauncher(installDirectory);

        // A new GUID folder per run keeps separate uninstall attempts from overwriting each
        // other's worker copy.
        var workerDirectory = Path.Combine(Path.GetTempPath(), "GaldaDex", "uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workerDirectory);
        var workerPath = Path.Combine(workerDirectory, "GaldaDexUninstallWorker.exe");
        File.Copy(launcherPath, workerPath, overwrite: true);

        // The worker runs from temp so it can delete the install folder's executables. It receives
        // this process id so it can wait for this uninstaller to exit before deleting.
        _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = workerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workerDirectory,
            ArgumentList =
            {
                UninstallWorkerCommand,
                installDirectory,
                Environment.ProcessId.ToString(),
                localization.CurrentLanguageCode
            }
        }) ?? throw new InvalidOperationException(localization["UninstallLauncherFailed"]);
    }

    private static void RunUninstallWorker(string directory, int parentProcessId, string? language)
    {
        // The language passed by BeginUninstall is used instead of reading saved state, so the
        // worker's messages match the confirmation prompt.
        var localization = new LocalizationService();
        localization.Load(language);

        try
        {
            // Validation runs before anything is deleted. If it rejects the folder, the catch
            // shows the reason and nothing is removed.
            var target = ValidateUninstallDirectory(directory);
            try
            {
                // GetProcessById throws ArgumentException when the parent has already exited, and
                // that case is ignored. If the parent is still running after 15 seconds, deletion
                // proceeds anyway.
                using var parent = System.Diagnostics.Process.GetProcessById(parentProcessId);
                parent.WaitForExit(15_000);
            }
            catch (ArgumentException)
            {
            }

            DeleteLauncherFiles(target);
            DeleteShortcuts();
            // A missing key is not treated as an error, so running the uninstall again does not
            // fail here.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            var localData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaDex");
            if (Directory.Exists(localData))
            {
                Directory.Delete(localData, recursive: true);
            }

            // The install folder is removed only when empty; any file left in it keeps the folder.
            if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any())
            {
                Directory.Delete(target);
            }

            System.Windows.MessageBox.Show(
                localization["UninstallLauncherCompleted"],
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information
            );
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                localization.Format("UninstallLauncherFailedDetails", ex.Message),
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error
            );
        }
        finally
        {
            // This runs on success and on failure. A running executable cannot delete itself, so
            // the worker copy and its temp folder are queued for deletion at the next restart. The
            // results of MoveFileEx are ignored.
            var currentExecutable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(currentExecutable))
            {
                MoveFileEx(currentExecutable, null, MoveFileFlags.DelayUntilReboot);
            }

            var workerDirectory = Path.GetDirectoryName(currentExecutable);
            if (!string.IsNullOrWhiteSpace(workerDirectory))
            {
                MoveFileEx(workerDirectory, null, MoveFileFlags.DelayUntilReboot);
            }
        }
    }

    /// <summary>
    /// The language comes from the saved launcher state; a missing or unreadable state yields
    /// defaults.
    /// </summary>
    private static LocalizationService LoadLocalization()
    {
        var service = new LocalizationService();
        service.Load(new LauncherStateService().Load().Language);
        return service;
    }

    /// <summary>
    /// Only processes whose executable is exactly this folder's GaldaDex.exe are touched; others
    /// with the same name are skipped.
    /// </summary>
    private static void StopInstalledLauncher(string installDirectory)
    {
        var launcherPath = Path.Combine(installDirectory, LauncherFileName);
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(
                     Path.GetFileNameWithoutExtension(LauncherFileName)))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, launcherPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The process is first asked to close its window and given 4 seconds. Only
                    // then is its whole tree killed, with another 4-second wait. Exceptions, for
                    // example from reading MainModule, are swallowed so one process cannot stop
                    // the rest from being handled.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(4_000))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(4_000);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Unlike CleanupStaleLauncherFiles, delete errors propagate here, so a locked file makes the
    /// worker report failure. The patterns match leftovers such as "GaldaDex.exe.before-1" or
    /// "GaldaDex.exe.update-x.bak".
    /// </summary>
    private static void DeleteLauncherFiles(string targetDirectory)
    {
        foreach (var fileName in new[] { LauncherFileName, UninstallerFileName, UninstallerFileName + ".new" })
        {
            var path = Path.Combine(targetDirectory, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        foreach (var pattern in new[]
        {
            LauncherFileName + ".before-*",
            LauncherFileName + ".update-*.bak",
            LauncherFileName + ".update-*.new"
        })
        {
            foreach (var file in Directory.EnumerateFiles(targetDirectory, pattern, SearchOption.TopDirectoryOnly))
            {
                File.Delete(file);
            }
        }
    }

    private static void DeleteShortcuts()
    {
        // The whole Start menu folder is deleted recursively, including any other files placed in
        // it.
        var programsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            "Programs",
            ProductName
        );
        if (Directory.Exists(programsPath))
        {
            Directory.Delete(programsPath, recursive: true);
        }

        var desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            "GaldaDex.lnk"
        );
        if (File.Exists(desktopShortcut))
        {
            File.Delete(desktopShortcut);
        }
    }

    /// <summary>
    /// Deletion here is best effort. Locked leftovers are skipped and tried again at the next
    /// launcher start.
    /// </summary>
    private static void CleanupStaleLauncherFiles(string installDirectory)
    {
        foreach (var pattern in new[]
        {
            LauncherFileName + ".before-*",
            LauncherFileName + ".update-*.bak",
            LauncherFileName + ".update-*.new"
        })
        {
            foreach (var file in Directory.EnumerateFiles(installDirectory, pattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The cheap checks run first: a missing file, then a size mismatch. FileVersion strings are
    /// compared only when the sizes are equal. Files with equal size and version count as current
    /// even if their bytes differ.
    /// </summary>
    private static bool UninstallerNeedsRefresh(string launcherPath, string uninstallerPath)
    {
        if (!File.Exists(uninstallerPath))
        {
            return true;
        }

        var launcher = new FileInfo(launcherPath);
        var uninstaller = new FileInfo(uninstallerPath);
        if (launcher.Length != uninstaller.Length)
        {
            return true;
        }

        var launcherVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(launcherPath).FileVersion;
        var uninstallerVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(uninstallerPath).FileVersion;
        return !string.Equals(launcherVersion, uninstallerVersion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder is rejected if it is a drive root, the Windows folder or anything inside it, or
    /// if it holds neither executable. "C:\" trims to "C:", which equals its trimmed root.
    /// Appending the separator makes "C:\Windows\System32" fail, while "C:\WindowsGames" passes.
    /// </summary>
    private static string ValidateUninstallDirectory(string directory)
    {
        var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(target)?.TrimEnd(Path.DirectorySeparatorChar);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            .TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) ||
            target.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            target.Equals(windows, StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsafe launcher uninstall directory.");
        }

        if (!File.Exists(Path.Combine(target, LauncherFileName)) &&
            !File.Exists(Path.Combine(target, UninstallerFileName)))
        {
            throw new InvalidDataException("GaldaDex files were not found.");
        }

        return target;
    }

    private static void CreateShortcut(
        string shortcutPath,
        string targetPath,
        string workingDirectory,
        string arguments,
        string description)
    {
        // The shortcut is built through the WScript.Shell COM object, using late binding.
        // IconLocation ",0" selects the first icon in the target executable.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException("Could not create the uninstall shortcut.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Arguments = arguments;
        shortcut.Description = description;
        shortcut.Save();
        Marshal.FinalReleaseComObject(shortcut);
        Marshal.FinalReleaseComObject(shell);
    }
}
