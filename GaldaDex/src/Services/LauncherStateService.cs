/*
 * Launcher settings are stored as JSON in a fixed per-user location. Load never throws: a missing,
 * empty, unreadable or malformed file gives a default LauncherState. Save writes a temp file and
 * then renames it over the real one, so an interrupted write leaves the previous file intact.
 */
using System.Text.Json;
using GaldaDex.Models;

namespace GaldaDex.Services;

/// <summary>
/// Settings live in %LocalAppData%\GaldaDex\state.json, which uninstall deletes.
/// </summary>
public sealed class LauncherStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _statePath;

    public LauncherStateService()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GaldaDex");
        _statePath = Path.Combine(directory, "state.json");
    }

    public LauncherState Load()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return new LauncherState();
            }

            return JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(_statePath)) ?? new LauncherState();
        }
        catch
        {
            return new LauncherState();
        }
    }

    public void Save(LauncherState state)
    {
        // The folder is created on first save, because Load tolerates it being absent.
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var temporaryPath = _statePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temporaryPath, _statePath, overwrite: true);
    }
}
