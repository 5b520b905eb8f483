/*
 * Mutable data shape for a remote manifest: version strings, a package URL, hash and sizes, plus
 * file, delete and update lists. Every list starts empty rather than null. PackageUpdateVersion
 * defaults to "0", while the other strings default to empty.
 */
using System.Collections.Generic;

namespace GaldaDex.Models;

public sealed class RemoteManifest
{
    public string Version { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string UpdateVersion { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string FileBaseUrl { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public long PackageSize { get; set; }
    public long UnpackedSize { get; set; }
    public bool PackageIsBase { get; set; }
    public string PackageUpdateVersion { get; set; } = "0";
    public string PackageFileBaseUrl { get; set; } = "";
    public List<ManifestFile> PackageFiles { get; set; } = new();
    public List<ManifestFile> Files { get; set; } = new();
    public List<string> Delete { get; set; } = new();
    public List<ClientUpdatePackage> Updates { get; set; } = new();
}
