/*
 * Starts the game. Under the launch gate, the mutex that crash-report cleanup also takes, the
 * launch checks the instance limit, stops the blocked driver, makes sure the anti-cheat service is
 * installed, finds a path the legacy client can use and starts the executable under that path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaldaDex.Services;

public sealed partial class GameService
{
    private static readonly TimeSpan LaunchGateTimeout = TimeSpan.FromSeconds(30);

    public async Task LaunchAsync(CancellationToken ct)
    {
        // A mutex belongs to the thread that took it, so everything it guards runs on one thread.
        await Task.Run(() => LaunchUnderGate(ct), ct);
    }

    private void LaunchUnderGate(CancellationToken ct)
    {
        using var gate = new Mutex(false, LaunchGateName);
        bool acquired;
        try { acquired = gate.WaitOne(LaunchGateTimeout); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
        {
            throw new GameLaunchException(
                ExecutablePath,
                new TimeoutException("Another launch or maintenance task holds the launch gate."));
        }

        try
        {
            if (GetRunningInstanceCount() >= MaximumConcurrentInstances)
            {
                throw new GameInstanceLimitException(MaximumConcurrentInstances);
            }

            ct.ThrowIfCancellationRequested();
            BlockedDriverService.StopAsUpIoBeforeLaunch();
            ct.ThrowIfCancellationRequested();
            _easyAntiCheat.EnsureInstalled();
            ct.ThrowIfCancellationRequested();

            // The executable keeps its place inside the game folder, under the path the client can
            // read.
            var root = ResolveLegacyCompatiblePath(_gameRoot);
            var executable = Path.Combine(
                root,
                Path.GetRelativePath(Path.GetFullPath(_gameRoot), ExecutablePath));
            try
            {
                using var process = Process.Start(new ProcessStartInfo(executable)
                {
                    Arguments = _settings.GameArguments,
                    WorkingDirectory = root,
                    UseShellExecute = true
                });
            }
            catch (Win32Exception exception)
            {
                throw new GameLaunchException(executable, exception);
            }
        }
        finally
        {
            gate.ReleaseMutex();
        }
    }

    /// <summary>
    /// Links an ASCII-only folder under the common application data folder to the game folder. The
    /// link's name comes from a hash of the game path, so the same game folder reuses its link.
    /// </summary>
    private static string CreateLegacyPathJunction(string fullPath)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
        var link = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GaldaDex",
            "GamePaths",
            hash[..16]);
        if (!IsAscii(link))
        {
            throw new LegacyGamePathException(fullPath);
        }

        try
        {
            var existing = new DirectoryInfo(link);
            if (existing.Exists)
            {
                // Anything else at the link's place is left alone.
                return existing.LinkTarget is { } target && PathsEqual(target, fullPath)
                    ? link
                    : throw new LegacyGamePathException(fullPath);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            using var process = Process.Start(new ProcessStartInfo("cmd.exe")
            {
                Arguments = $"/c mklink /J \"{link}\" \"{fullPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new LegacyGamePathException(fullPath);
            process.WaitForExit();

            var created = new DirectoryInfo(link);
            if (process.ExitCode != 0 || created.LinkTarget is not { } createdTarget ||
                !PathsEqual(createdTarget, fullPath))
            {
                throw new LegacyGamePathException(fullPath);
            }

            return link;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            throw new LegacyGamePathException(fullPath, exception);
        }
    }
}
