namespace GaldaDex.Models;

/// <summary>
/// The launcher update that LauncherUpdateUrl offers; the changelogs start empty.
/// </summary>
public sealed class LauncherUpdateInfo
{
    public string LatestVersion { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public bool Required { get; set; }
    public long Size { get; set; }
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public List<string> ChangelogRu { get; set; } = new();
    public List<string> ChangelogEn { get; set; } = new();
}
