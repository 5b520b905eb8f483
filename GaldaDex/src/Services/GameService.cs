/*
 * Finds and counts running game processes, opens web links, and produces ASCII-only paths. The
 * constructor checks once whether Windows 8.1 is running, and that choice picks both the
 * executable setting and how the EasyAntiCheatService is built. Instance counting first looks up
 * the fixed process names and uses the executable's own name only when none are found. Path
 * conversion tries the full path, then the short path, then CreateLegacyPathJunction.
 */
using GaldaDex.Models;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GaldaDex.Services;

public sealed partial class GameService
{
    public const int MaximumConcurrentInstances = 3;
    private const string LaunchGateName = @"Local\Veldanor.Lansavo.GameLaunchGate";

    private readonly string _gameRoot;
    private readonly LauncherSettings _settings;
    private readonly EasyAntiCheatService _easyAntiCheat;
    private readonly bool _useWindows81Compatibility;

    public GameService(string gameRoot, LauncherSettings settings)
    {
        _gameRoot = gameRoot;
        _settings = settings;
        // The flag must be set before the anti-cheat service is built below, and ExecutablePath
        // reads it too.
        _useWindows81Compatibility = RequiresWindows81Compatibility();
        _easyAntiCheat = _useWindows81Compatibility
            ? new EasyAntiCheatService(gameRoot, settings.Windows81EasyAntiCheatSetup, forceSetupBeforeLaunch: true)
            : new EasyAntiCheatService(gameRoot);
    }
    /// <summary>
    /// Recomputed through PathGuard against the game root on every read.
    /// </summary>
    public string ExecutablePath => PathGuard.ResolveInside(
        _gameRoot,
        _useWindows81Compatibility
            ? _settings.Windows81GameExecutable
            : _settings.GameExecutable);

    public bool IsRunning()
    {
        return GetRunningInstanceCount() > 0;
    }

    public int GetRunningInstanceCount()
    {
        var processIds = CollectProcessIds(
            "Nksp",
            "Last Chaos");
        // For example, two "Nksp" processes give 2; only a count of zero triggers the lookup by
        // executable name.
        return processIds.Count > 0
            ? processIds.Count
            : CollectProcessIds(Path.GetFileNameWithoutExtension(ExecutablePath)).Count;
    }

    /// <summary>
    /// The set means a process matched by two names counts once, and Distinct skips names repeated
    /// in any letter case.
    /// </summary>
    private static HashSet<int> CollectProcessIds(params string[] processNames)
    {
        var processIds = new HashSet<int>();
        foreach (var processName in processNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Each Process is disposed as soon as its Id is taken.
                using (process)
                {
                    processIds.Add(process.Id);
                }
            }
        }
        return processIds;
    }

    internal static bool RequiresWindows81Compatibility()
    {
        // Version 6.3 up to, but not including, 6.4 is Windows 8.1.
        return OperatingSystem.IsWindowsVersionAtLeast(6, 3) &&
               !OperatingSystem.IsWindowsVersionAtLeast(6, 4);
    }

    public static void OpenUrl(string url)
    {
        // Only absolute http or https URIs reach the shell; anything else is ignored without
        // error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http")
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(
        string longPath,
        StringBuilder? shortPath,
        int bufferLength);

    internal static string ResolveLegacyCompatiblePath(string path)
    {
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (IsAscii(fullPath))
        {
            return fullPath;
        }

        // A null buffer asks for the required size including the terminator; zero means the call
        // failed.
        var requiredLength = GetShortPathName(fullPath, null, 0);
        if (requiredLength > 0)
        {
            var buffer = new StringBuilder(checked((int)requiredLength));
            var copied = GetShortPathName(fullPath, buffer, buffer.Capacity);
            // A result at or above the capacity would be another required size, not a copied
            // length, so it is rejected.
            if (copied > 0 && copied < buffer.Capacity)
            {
                var shortPath = buffer.ToString().TrimEnd(Path.DirectorySeparatorChar);
                if (IsAscii(shortPath))
                {
                    return shortPath;
                }
            }
        }

        // Reached when no short path is returned or it still contains non-ASCII characters.
        return CreateLegacyPathJunction(fullPath);
    }

    private static bool IsAscii(string value)
    {
        return value.All(character => character <= 127);
    }

    private static bool PathsEqual(string left, string right)
    {
        // Compares full paths ignoring case and a trailing separator, so "C:\Game\" equals
        // "c:\game".
        return Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }
}
