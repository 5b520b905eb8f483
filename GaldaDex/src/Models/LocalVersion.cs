/*
 * Plain settable version strings, each empty by default, with no parsing or comparison.
 */
namespace GaldaDex.Models;

public sealed class LocalVersion
{
    public string Version { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string UpdateVersion { get; set; } = "";
    public string FullPackageVersion { get; set; } = "";
}
