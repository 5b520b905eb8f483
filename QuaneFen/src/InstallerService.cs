/*
 * Installs the launcher by streaming an embedded executable into a staging file and swapping it
 * over the installed copy. It then copies the running setup executable beside it as the
 * uninstaller, creates shortcuts through WScript.Shell, writes a machine-wide uninstall registry
 * entry and saves the launcher's language. Uninstall runs in two processes: BeginUninstall asks
 * the user, then starts a temporary copy of the setup executable with the install folder, its own
 * process id and the language. RunUninstallWorker in that copy waits for the first process to
 * exit, removes program files, shortcuts and the registry key, and queues its own files for
 * deletion at reboot. Both paths rely on the same file names, registry key and Start menu folder,
 * so these constants must stay in step.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuaneFen;

public static class InstallerService
{
    private const string ProductName = "GaldaDex";
    private const string LauncherFileName = "GaldaDex.exe";
    private const string UninstallerFileName = "Uninstall.exe";
    private const string UninstallShortcutFileName = "Uninstall GaldaDex.lnk";
    /// <summary>
    /// Manifest resource name of the embedded launcher; Install throws with the PayloadMissing text
    /// when the setup assembly has no resource of this name.
    /// </summary>
    private const string PayloadResource = "QuaneFen.Payload.GaldaDex.exe";
    /// <summary>
    /// Key under HKLM that is written by Install, read by LoadInstalledLocalization and deleted by
    /// the worker; its Language value lets the uninstall prompt appear in the installed language.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GaldaDex";

    /// <summary>
    /// Called with a null destination and DelayUntilReboot, this queues the given path for deletion
    /// at the next restart; only the uninstall worker uses it, on its own executable and temp
    /// folder.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(
        string existingFileName,
        string? newFileName,
        MoveFileFlags flags
    );

    [Flags]
    private enum MoveFileFlags : uint
    {
        DelayUntilReboot = 0x00000004
    }

    public static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductName);

    /// <summary>
    /// Steps run in a fixed order: validate, stop the installed launcher, stage and swap the
    /// executable, copy the uninstaller, create shortcuts, then register. Progress goes 0–85 while
    /// copying, 90 after the swap and 100 at the end.
    /// </summary>
    public static void Install(
        string directory,
        bool desktopShortcut,
        string language,
        IProgress<double>? progress
    )
    {
        var localization = new InstallerLocalization();
        localization.Load(language);
        var target = ValidateInstallDirectory(directory, localization);
        Directory.CreateDirectory(target);

        var launcherPath = Path.Combine(target, LauncherFileName);
        // The installed launcher must be stopped first, or the running executable cannot be
        // replaced by the move below.
        StopInstalledLauncher(launcherPath);
        // Writing to a sibling ".new" file means a failed copy never leaves a truncated launcher;
        // the old executable stays until the move succeeds.
        var replacementPath = launcherPath + ".new";

        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
                   ?? throw new InvalidDataException(localization["PayloadMissing"]))
        using (var output = new FileStream(
                   replacementPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None))
        {
            var buffer = new byte[256 * 1024];
            long copied = 0;
            int read;
            while ((read = payload.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                copied += read;
                // Maps bytes copied onto 0–85 percent: for a 40 MB payload, 20 MB copied reports
                // 20 * 85 / 40 = 42.5.
                progress?.Report(payload.Length <= 0 ? 0 : copied * 85.0 / payload.Length);
            }
            // Flush(true) pushes the data to disk before the rename makes it the live launcher.
            output.Flush(true);
        }

        Exception? replacementError = null;
        // Up to 20 tries 250 ms apart, about five seconds, covers a process that still holds the
        // file just after being stopped; only IO and access errors are retried, others propagate
        // at once.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                File.Move(replacementPath, launcherPath, true);
                replacementError = null;
                break;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                replacementError = error;
                Thread.Sleep(250);
            }
        }
        // Reached only when every attempt failed; the staged ".new" file is left beside the old
        // launcher.
        if (replacementError is not null)
            throw new IOException("Could not replace the running launcher executable.", replacementError);
        progress?.Report(90);

        // The running setup executable becomes Uninstall.exe. The copy is skipped when setup
        // already runs from that path, because copying a file onto itself would fail.
        var installerPath = Environment.ProcessPath
            ?? throw new InvalidOperationException(localization["InstallerUnknown"]);
        var uninstallerPath = Path.Combine(target, UninstallerFileName);
        if (!Path.GetFullPath(installerPath).Equals(
                Path.GetFullPath(uninstallerPath),
                StringComparison.OrdinalIgnoreCase))
            File.Copy(installerPath, uninstallerPath, true);

        var startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", ProductName);
        Directory.CreateDirectory(startMenu);
        CreateShortcut(
            Path.Combine(startMenu, $"{ProductName}.lnk"),
            launcherPath,
            target,
            localization,
            description: localization["LauncherDescription"]);
        // This shortcut passes --uninstall so the copied setup executable starts in uninstall
        // mode.
        CreateShortcut(
            Path.Combine(startMenu, UninstallShortcutFileName),
            uninstallerPath,
            target,
            localization,
            "--uninstall",
            localization["UninstallShortcut"]);

        var desktopPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            $"{ProductName}.lnk");
        // On a reinstall without the desktop option, a shortcut left by an earlier install is
        // removed.
        if (desktopShortcut)
            CreateShortcut(desktopPath, launcherPath, target, localization, description: localization["LauncherDescription"]);
        else if (File.Exists(desktopPath))
            File.Delete(desktopPath);

        // CreateSubKey opens the key if it exists, so a reinstall overwrites the same values.
        using var uninstallKey = Registry.LocalMachine.CreateSubKey(UninstallKey);
        uninstallKey?.SetValue("DisplayName", ProductName);
        uninstallKey?.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "0.0");
        uninstallKey?.SetValue("Publisher", "Veldanor");
        uninstallKey?.SetValue("DisplayIcon", launcherPath);
        uninstallKey?.SetValue("InstallLocation", target);
        // The path is quoted so an install folder containing spaces still parses as one argument.
        uninstallKey?.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
        uninstallKey?.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstallKey?.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The localization's LanguageCode is stored here, not the raw language argument.
        uninstallKey?.SetValue("Language", localization.LanguageCode);
        SaveLauncherLanguage(localization.LanguageCode);

        progress?.Report(100);
    }

    /// <summary>
    /// Matches by process name first, then by full executable path, so launchers run from other
    /// folders are left alone. Each match gets a close request and 4 seconds, then a kill of its
    /// process tree and up to 4 more seconds. Errors such as a denied MainModule read are ignored,
    /// because the later move reports a launcher that is still running.
    /// </summary>
    private static void StopInstalledLauncher(string launcherPath)
    {
        var targetPath = Path.GetFullPath(launcherPath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherFileName)))
        {
            using (process)
            {
                try
                {
                    var processPath = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(processPath) ||
                        !Path.GetFullPath(processPath).Equals(targetPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    process.CloseMainWindow();
                    if (!process.WaitForExit(4000))
                    {
                        process.Kill(true);
                        process.WaitForExit(4000);
                    }
                }
                catch
                {
                    // The file replacement fails explicitly if the launcher is still running.
                }
            }
        }
    }

    [SuppressMessage("Security", "CA1416", Justification = "GaldaDex is distributed for Windows only.")]
    public static void StartLauncher(string directory)
    {
        // UseShellExecute starts the launcher through the shell rather than as a direct child
        // process.
        var path = Path.Combine(Path.GetFullPath(directory), LauncherFileName);
        Process.Start(new ProcessStartInfo(path)
        {
            WorkingDirectory = directory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs from the installed Uninstall.exe, so AppContext.BaseDirectory is the install folder. It
    /// returns without changes when the user does not answer Yes.
    /// </summary>
    [SuppressMessage("Security", "CA1416", Justification = "GaldaDex is distributed for Windows only.")]
    public static void BeginUninstall()
    {
        var language = LoadInstalledLocalization();
        var directory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (MessageBox.Show(
                language["UninstallConfirm"],
                ProductName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var installerPath = Environment.ProcessPath
            ?? throw new InvalidOperationException(language["InstallerUnknown"]);

        // A unique temp folder per run keeps two uninstalls from overwriting each other's worker
        // copy. The worker runs from there because an executable cannot delete itself while it
        // runs from the install folder.
        var workerRoot = Path.Combine(Path.GetTempPath(), "GaldaDex", "uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workerRoot);
        var workerPath = Path.Combine(workerRoot, UninstallerFileName);
        File.Copy(installerPath, workerPath, true);
        Process.Start(new ProcessStartInfo
        {
            FileName = workerPath,
            Arguments = $"--uninstall-worker \"{directory}\" {Environment.ProcessId} {language.LanguageCode}",
            WorkingDirectory = workerRoot,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Validation rejects a drive root and any folder that holds neither the launcher nor the
    /// uninstaller, so a wrong path argument deletes nothing.
    /// </summary>
    public static void RunUninstallWorker(string directory, int parentProcessId, string language)
    {
        var localization = new InstallerLocalization();
        localization.Load(language);
        var target = ValidateUninstallDirectory(directory, localization);
        // Give the original application process time to exit and release its files.
        try
        {
            using var parent = Process.GetProcessById(parentProcessId);
            // Waits at most 15 seconds; after that the deletes below go ahead even if the parent
            // is still running.
            parent.WaitForExit(15000);
        }
        catch (ArgumentException)
        {
            // The parent process has already terminated.
        }
        catch
        {
            // Fall through to the filesystem operations below.
        }

        // Only the two program files are deleted by name; anything else in the folder is kept.
        var launcher = Path.Combine(target, LauncherFileName);
        if (File.Exists(launcher))
            File.Delete(launcher);
        var installedUninstaller = Path.Combine(
            target,
            UninstallerFileName);
        if (File.Exists(installedUninstaller))
            File.Delete(installedUninstaller);

        var startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", ProductName);
        if (Directory.Exists(startMenu))
            Directory.Delete(startMenu, true);

        var desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            $"{ProductName}.lnk");
        if (File.Exists(desktopShortcut))
            File.Delete(desktopShortcut);

        // The false argument makes a missing key a no-op instead of an exception.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);

        // Preserve non-program user data created in the chosen directory. Remove
        // only an empty directory that the installer itself may have created.
        if (Directory.Exists(target) &&
            !Directory.EnumerateFileSystemEntries(target).Any())
            Directory.Delete(target);

        // The message is shown before the self-cleanup because the worker's own files can only be
        // queued, not removed, while it runs.
        MessageBox.Show(
            localization["UninstallCompleted"],
            ProductName,
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // The running executable and its containing temporary directory cannot
        // always be deleted immediately. Remove them on the next reboot.
        var workerPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(workerPath))
            MoveFileEx(workerPath, null, MoveFileFlags.DelayUntilReboot);
        // The folder is queued after the executable, so the reboot removes the file before the now
        // empty folder.
        var workerDirectory = Path.GetDirectoryName(workerPath);
        if (!string.IsNullOrWhiteSpace(workerDirectory))
            MoveFileEx(workerDirectory, null, MoveFileFlags.DelayUntilReboot);
    }

    /// <summary>
    /// Returns the full path without a trailing separator and rejects drive roots: "C:\" becomes
    /// "C:", its root also trims to "C:", so it is refused, while "D:\Apps\" returns "D:\Apps".
    /// Relative input resolves against the current directory.
    /// </summary>
    private static string ValidateInstallDirectory(
        string directory,
        InstallerLocalization localization)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidDataException(localization["ChooseInstallFolder"]);

        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) ||
            full.Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(localization["RootNotAllowed"]);
        return full;
    }

    private static string ValidateUninstallDirectory(
        string directory,
        InstallerLocalization localization)
    {
        var target = ValidateInstallDirectory(directory, localization);

        var launcher = Path.Combine(target, LauncherFileName);
        var uninstaller = Path.Combine(target, UninstallerFileName);
        if (!File.Exists(launcher) && !File.Exists(uninstaller))
            throw new InvalidDataException(localization["LauncherFilesMissing"]);

        return target;
    }

    /// <summary>
    /// Uses WScript.Shell through late-bound COM, so no interop assembly is needed. The icon is
    /// index 0 of the target executable, and both COM objects are released once the file is saved.
    /// </summary>
    private static void CreateShortcut(
        string shortcutPath,
        string targetPath,
        string workingDirectory,
        InstallerLocalization localization,
        string arguments = "",
        string description = "")
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException(localization["WshUnavailable"]);
        dynamic shell = Activator.CreateInstance(shellType)
            ?? throw new InvalidOperationException(localization["ShortcutFailed"]);
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.IconLocation = $"{targetPath},0";
        shortcut.Arguments = arguments;
        shortcut.Description = description;
        shortcut.Save();
        Marshal.FinalReleaseComObject(shortcut);
        Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// A missing key or Language value passes null to Load.
    /// </summary>
    private static InstallerLocalization LoadInstalledLocalization()
    {
        string? saved = null;
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            saved = key?.GetValue("Language") as string;
        var localization = new InstallerLocalization();
        localization.Load(saved);
        return localization;
    }

    /// <summary>
    /// Performs a read-modify-write on the launcher's state.json in the current user's local app
    /// data, keeping every other setting. A file that is unreadable or not a JSON object is
    /// replaced by an empty object, so its previous content is dropped.
    /// </summary>
    private static void SaveLauncherLanguage(string language)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GaldaDex");
        Directory.CreateDirectory(directory);
        var settingsPath = Path.Combine(directory, "state.json");
        System.Text.Json.Nodes.JsonObject settings;
        try
        {
            settings = File.Exists(settingsPath)
                ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settingsPath)) as
                    System.Text.Json.Nodes.JsonObject ?? new()
                : new();
        }
        catch
        {
            settings = new();
        }

        settings["Language"] = language;
        // Writing to a ".tmp" file and moving it over the original means an interrupted write
        // cannot leave a half-written settings file.
        var temporary = settingsPath + ".tmp";
        File.WriteAllText(temporary, settings.ToJsonString(new() { WriteIndented = true }));
        File.Move(temporary, settingsPath, true);
    }
}
