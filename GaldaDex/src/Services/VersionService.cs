/*
 * Keeps the installed client's version state in two JSON files under .galdadex.
 * client.version.json holds the client and update versions read by ReadState and Read, while
 * completed-update-chain.json records the last finished update chain and an optional full-package
 * version. Writers serialize to a .tmp file and then move it over the target rather than writing
 * the target in place. Readers swallow every error and fall back to defaults, and when no marker
 * exists the version is taken from the game executable's file version.
 */
using GaldaDex.Models;
using System.IO;
using System.Text.Json;

namespace GaldaDex.Services;

public sealed class VersionService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _markerPath;
    private readonly string _gameRoot;
    private readonly string _completedChainPath;

    public VersionService(string gameRoot)
    {
        _gameRoot = gameRoot;
        _markerPath = Path.Combine(gameRoot, ".galdadex", "client.version.json");
        _completedChainPath = Path.Combine(gameRoot, ".galdadex", "completed-update-chain.json");
    }

    /// <summary>
    /// This only tests that the file exists; its contents are not read.
    /// </summary>
    public bool HasTrustedMarker => File.Exists(_markerPath);

    /// <summary>
    /// A missing file or unreadable JSON gives false; both versions are compared
    /// case-insensitively.
    /// </summary>
    public bool IsUpdateChainComplete(string clientVersion, string updateVersion)
    {
        try
        {
            if (!File.Exists(_completedChainPath))
            {
                return false;
            }

            var state = JsonSerializer.Deserialize<LocalVersion>(File.ReadAllText(_completedChainPath)) ?? new LocalVersion();
            return state.ClientVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase) &&
                   state.UpdateVersion.Equals(updateVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public bool IsFullPackageInstalled(string clientVersion, string packageVersion)
    {
        try
        {
            // There is no existence check here; a missing file throws and lands in the catch,
            // which returns false.
            var state = JsonSerializer.Deserialize<LocalVersion>(File.ReadAllText(_completedChainPath));
            // The update version and the full-package version must both equal packageVersion.
            return state is not null &&
                   state.ClientVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase) &&
                   state.UpdateVersion.Equals(packageVersion, StringComparison.OrdinalIgnoreCase) &&
                   state.FullPackageVersion.Equals(packageVersion, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The full-package version defaults to empty, so IsFullPackageInstalled will not match this
    /// record for a non-empty package version.
    /// </summary>
    public void MarkUpdateChainComplete(string clientVersion, string updateVersion, string fullPackageVersion = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_completedChainPath)!);
        var temp = _completedChainPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new LocalVersion
        {
            ClientVersion = clientVersion,
            UpdateVersion = updateVersion,
            FullPackageVersion = fullPackageVersion
        }, Options));
        File.Move(temp, _completedChainPath, overwrite: true);
    }

    public LocalVersion ReadState(string? currentClientVersion = null)
    {
        try
        {
            if (!File.Exists(_markerPath))
            {
                // With no marker, the executable's file version is used; a missing file or a
                // missing FileVersion falls back to "0.0.0".
                var exe = Path.Combine(_gameRoot, "Last Chaos.exe");
                var inferred = File.Exists(exe)
                    ? System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "0.0.0"
                    : "0.0.0";
                return new LocalVersion { Version = inferred };
            }

            var state = JsonSerializer.Deserialize<LocalVersion>(File.ReadAllText(_markerPath)) ?? new LocalVersion();
            // A non-empty ClientVersion marks the current format, which is returned as stored.
            if (!string.IsNullOrWhiteSpace(state.ClientVersion))
            {
                return state;
            }

            // Legacy "1.5" with current "1.5" gives client 1.5 and update "0"; with current "1.4"
            // it gives client 1.4 and update 1.5; with no current version, both are 1.5.
            var legacy = string.IsNullOrWhiteSpace(state.Version) ? "0.0.0" : state.Version;
            return new LocalVersion
            {
                Version = legacy,
                ClientVersion = currentClientVersion ?? legacy,
                UpdateVersion = currentClientVersion is not null && legacy.Equals(currentClientVersion, StringComparison.OrdinalIgnoreCase) ? "0" : legacy
            };
        }
        catch
        {
            return new LocalVersion();
        }
    }

    public string Read(string? currentClientVersion = null)
    {
        var state = ReadState(currentClientVersion);
        // The update version wins unless it is blank or "0"; after that comes the client version,
        // then the legacy Version, then "0.0.0".
        if (!string.IsNullOrWhiteSpace(state.UpdateVersion) && state.UpdateVersion != "0")
        {
            return state.UpdateVersion;
        }

        return string.IsNullOrWhiteSpace(state.ClientVersion) ? (string.IsNullOrWhiteSpace(state.Version) ? "0.0.0" : state.Version) : state.ClientVersion;
    }

    public void Write(string clientVersion, string updateVersion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
        var tmp = _markerPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new LocalVersion
        {
            ClientVersion = clientVersion,
            UpdateVersion = updateVersion
        }, Options));
        File.Move(tmp, _markerPath, overwrite: true);
    }

    /// <summary>
    /// Storing one value in both fields means ReadState returns it as current-format state and Read
    /// returns that value.
    /// </summary>
    public void Write(string legacyVersion) => Write(legacyVersion, legacyVersion);
}
