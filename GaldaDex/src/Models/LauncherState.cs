namespace GaldaDex.Models;

/// <summary>
/// The launcher's state.json; the setup program writes Language into the same file.
/// </summary>
public sealed class LauncherState
{
    public string? Language { get; set; }
    public string? GamePath { get; set; }
    public string? SessionToken { get; set; }
}
