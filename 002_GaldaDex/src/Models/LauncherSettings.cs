namespace GaldaDex.Models;

/// <summary>
/// Every URL defaults to an empty string, so an unset endpoint reads as "" and never as null.
/// </summary>
public sealed class LauncherSettings
{
    public string ManifestUrl { get; set; } = "";
    public string AuthUrl { get; set; } = "";
    public string SessionUrl { get; set; } = "";
    public string StatusUrl { get; set; } = "";
    public string LogoutUrl { get; set; } = "";
    public string LauncherUpdateUrl { get; set; } = "";
    /// <summary>
    /// Executable paths are relative strings; the Windows 8.1 entries name a separate game binary
    /// and anti-cheat setup.
    /// </summary>
    public string GameExecutable { get; set; } = "LCLansavo.exe";
    public string Windows81GameExecutable { get; set; } = "Bin/Nksp.Win81.exe";
    public string Windows81EasyAntiCheatSetup { get; set; } = "EasyAntiCheat/EasyAntiCheat_EOS_Setup.Win81.exe";
    public string GameArguments { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string RegisterUrl { get; set; } = "";
    /// <summary>
    /// Timeout is in whole seconds, 30 unless overridden.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;
}
