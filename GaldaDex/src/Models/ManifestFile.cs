namespace GaldaDex.Models;

/// <summary>
/// One client file as the server lists it: its path relative to the client, size and SHA-256.
/// </summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
