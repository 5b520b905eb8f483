using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GaldaDex.Models;

namespace GaldaDex.Services;

/// <summary>
/// Replaces the launcher with a newer build: the running launcher downloads the new executable
/// beside itself as a ".new" file and starts it with the apply command; that copy waits for the old
/// process, moves the old executable aside as ".bak", copies itself into its place and starts it
/// with the cleanup command, which removes both leftovers once they are free.
/// </summary>
public sealed class SelfUpdateService
{
    private const string LauncherFileName = "GaldaDex.exe";
    private const string ApplyCommand = "--apply-update";
    private const string CleanupCommand = "--cleanup-update";

    private static readonly Version AssemblyVersion =
        typeof(SelfUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;

    public SelfUpdateService(LauncherSettings settings)
    {
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.RequestTimeoutSeconds) };
    }

    public string CurrentVersion { get; } = AssemblyVersion.ToString(3);

    /// <summary>
    /// Null unless LatestVersion parses and is newer than this build's four-part assembly version.
    /// </summary>
    public async Task<LauncherUpdateInfo?> CheckForUpdateAsync(CancellationToken ct)
    {
        var update = await _http.GetFromJsonAsync<LauncherUpdateInfo>(_settings.LauncherUpdateUrl, JsonOptions, ct);
        if (update == null || !Version.TryParse(update.LatestVersion, out var latest))
        {
            return null;
        }

        return latest > AssemblyVersion ? update : null;
    }

    public Task DownloadAndRestartAsync(LauncherUpdateInfo update, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        var launcherPath = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher path was not found.");
        return DownloadAndRestartAsync(update, launcherPath, progress, ct);
    }

    /// <summary>
    /// A file that fails the size or SHA-256 check is deleted and nothing is started.
    /// </summary>
    internal async Task DownloadAndRestartAsync(
        LauncherUpdateInfo update,
        string launcherPath,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        launcherPath = Path.GetFullPath(launcherPath);
        var directory = Path.GetDirectoryName(launcherPath)!;
        var newPath = Path.Combine(directory, LauncherFileName + ".update-" + update.LatestVersion + ".new");
        var verified = false;
        try
        {
            using (var response = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? update.Size;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var destination = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                var done = 0L;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress.Report(new OperationProgress(done * 100.0 / Math.Max(1L, total), "DownloadingLauncherProgress", done, total));
                }
            }

            if (new FileInfo(newPath).Length != update.Size)
            {
                throw new InvalidDataException("Downloaded launcher size does not match.");
            }

            var actual = await IntegrityService.ComputeSha256Async(newPath, ct);
            if (!actual.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Downloaded launcher checksum does not match.");
            }

            verified = true;
        }
        finally
        {
            if (!verified && File.Exists(newPath))
            {
                File.Delete(newPath);
            }
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = newPath,
            UseShellExecute = false,
            WorkingDirectory = directory,
            ArgumentList = { ApplyCommand, launcherPath, Environment.ProcessId.ToString() }
        });
    }

    /// <summary>
    /// Form is "--apply-update &lt;target GaldaDex.exe&gt; &lt;old process id&gt;"; this process is the
    /// downloaded ".new" file. Returns true when this process was started to apply an update.
    /// </summary>
    public static bool TryApplyUpdateCommand(string[] args)
    {
        var index = Array.FindIndex(args, argument =>
            argument.Equals(ApplyCommand, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || args.Length <= index + 2 || !int.TryParse(args[index + 2], out var processId))
        {
            return false;
        }

        var sourcePath = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher path was not found.");
        var targetPath = Path.GetFullPath(args[index + 1]);
        ReplaceLauncher(sourcePath, targetPath, processId);
        Process.Start(new ProcessStartInfo
        {
            FileName = targetPath,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(targetPath)!,
            ArgumentList = { CleanupCommand }
        });
        return true;
    }

    /// <summary>
    /// The ".bak" name carries the version being applied, the one of this running build.
    /// </summary>
    internal static void ReplaceLauncher(string sourcePath, string targetPath, int oldProcessId)
    {
        try
        {
            using var oldProcess = Process.GetProcessById(oldProcessId);
            // Waits at most 15 s for the old launcher to exit; ArgumentException means it already
            // has.
            oldProcess.WaitForExit(15_000);
        }
        catch (ArgumentException)
        {
        }

        var backupPath = Path.Combine(
            Path.GetDirectoryName(targetPath)!,
            LauncherFileName + ".update-" + AssemblyVersion.ToString(3) + ".bak");
        File.Move(targetPath, backupPath, overwrite: true);
        File.Copy(sourcePath, targetPath, overwrite: true);
    }

    /// <summary>
    /// With the cleanup argument, deletes the update's ".new" and ".bak" files beside this
    /// executable on a background task, retrying for up to a minute while they are still in use.
    /// </summary>
    public static void TryScheduleCleanup(string[] args)
    {
        var directory = Path.GetDirectoryName(Environment.ProcessPath);
        if (directory == null ||
            !args.Any(argument => argument.Equals(CleanupCommand, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 60; attempt++)
            {
                var remaining = 0;
                foreach (var pattern in new[] { LauncherFileName + ".update-*.new", LauncherFileName + ".update-*.bak" })
                {
                    foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            remaining++;
                        }
                    }
                }

                if (remaining == 0)
                {
                    return;
                }

                await Task.Delay(1_000);
            }
        });
    }
}
