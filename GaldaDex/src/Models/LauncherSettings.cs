/*
 * Holds endpoint URLs, executable and setup paths, launch arguments and a request timeout, all
 * filled from JSON by Load. Load reads either the external settings file or the embedded resource
 * and never merges them. Any property the chosen JSON omits keeps the initializer default shown
 * here, such as the 30-second timeout.
 */
using System.Text.Json;

namespace GaldaDex.Models;

public sealed class LauncherSettings
{
    public string ManifestUrl { get; set; } = "";
    public string AuthUrl { get; set; } = "";
    public string SessionUrl { get; set; } = "";
    public string StatusUrl { get; set; } = "";
    public string LogoutUrl { get; set; } = "";
    public string LauncherUpdateUrl { get; set; } = "";
    public string GameExecutable { get; set; } = "LCLansavo.exe";
    public string Windows81GameExecutable { get; set; } = "Bin/Nksp.Win81.exe";
    public string Windows81EasyAntiCheatSetup { get; set; } = "EasyAntiCheat/EasyAntiCheat_EOS_Setup.Win81.exe";
    public string GameArguments { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string RegisterUrl { get; set; } = "";
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Case-insensitive matching lets JSON keys such as "manifestUrl" bind to these PascalCase
    /// properties. Being static, the options object is built once and shared by both branches of
    /// Load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A Config\launcher.settings.json beside the executable overrides the embedded file; a
    /// missing embedded file throws.
    /// </summary>
    public static LauncherSettings Load()
    {
        var externalFile = Path.Combine(AppContext.BaseDirectory, "Config", "launcher.settings.json");
        if (File.Exists(externalFile))
        {
            // If the file holds just the JSON literal null, Deserialize returns null, so a
            // settings object with all defaults is returned instead.
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(externalFile), JsonOptions)
                   ?? new LauncherSettings();
        }

        using var stream = typeof(LauncherSettings).Assembly.GetManifestResourceStream("GaldaDex.Config.launcher.settings.json")
                           ?? throw new FileNotFoundException("Embedded launcher settings were not found.");
        return JsonSerializer.Deserialize<LauncherSettings>(stream, JsonOptions) ?? new LauncherSettings();
    }
}
