/*
 * Plain data holders for a sign-in reply and a client update package; every string property starts
 * as an empty string rather than null.
 */
namespace GaldaDex.Models;

public sealed class AuthResponse
{
    public string Token { get; set; } = "";
    public string UserName { get; set; } = "";
    /// <summary>
    /// The expiry is kept as raw text; nothing here parses it.
    /// </summary>
    public string ExpiresAt { get; set; } = "";
}

public sealed class ClientUpdatePackage
{
    public string FromVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public long PackageSize { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
}
