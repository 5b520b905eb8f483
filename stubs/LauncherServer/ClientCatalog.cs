/*
 * Part of the stand-in launcher server. Reads the data folder once at start: client/ becomes the
 * full package and each updates/<order>-<version>/ folder an update archive, chained in order.
 * Every archive is zipped in memory and every size and SHA-256 is computed from the files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LauncherServer;

internal sealed record CatalogFile(string Path, long Size, string Sha256);

internal sealed record CatalogArchive(string Name, byte[] Content, string Sha256);

internal sealed record CatalogUpdate(string FromVersion, string Version, CatalogArchive Archive, List<CatalogFile> Files);

internal sealed record ServerSettings(string ClientVersion);

internal sealed class ClientCatalog
{
    private ClientCatalog(string clientVersion, CatalogArchive package, List<CatalogFile> packageFiles, List<CatalogUpdate> updates)
    {
        ClientVersion = clientVersion;
        Package = package;
        PackageFiles = packageFiles;
        Updates = updates;
    }

    public string ClientVersion { get; }

    public CatalogArchive Package { get; }

    public List<CatalogFile> PackageFiles { get; }

    public List<CatalogUpdate> Updates { get; }

    /// <summary>Relative path to the file on disk, for the base client's files.</summary>
    public Dictionary<string, string> PackagePaths { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Relative path to the file on disk, for the client as the last update leaves it.</summary>
    public Dictionary<string, string> CurrentPaths { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The client's files as the last update leaves them.</summary>
    private readonly Dictionary<string, CatalogFile> _currentFiles = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<CatalogArchive> Archives => Updates.Select(update => update.Archive).Prepend(Package);

    public static ClientCatalog Load(string dataDirectory)
    {
        var settings = JsonSerializer.Deserialize<ServerSettings>(
                           File.ReadAllText(Path.Combine(dataDirectory, "server.json")),
                           new JsonSerializerOptions(JsonSerializerDefaults.Web))
                       ?? throw new InvalidDataException("server.json is empty.");
        var clientDirectory = Path.Combine(dataDirectory, "client");
        var package = Publish(clientDirectory, "client-" + settings.ClientVersion + ".zip", out var packageFiles);

        var updates = new List<CatalogUpdate>();
        var updatesDirectory = Path.Combine(dataDirectory, "updates");
        string[] folders = Directory.Exists(updatesDirectory)
            ? Directory.GetDirectories(updatesDirectory).OrderBy(folder => int.Parse(Path.GetFileName(folder).Split('-', 2)[0])).ToArray()
            : [];
        foreach (var folder in folders)
        {
            var version = Path.GetFileName(folder).Split('-', 2)[1];
            var archive = Publish(folder, "update-" + version + ".zip", out var files);
            updates.Add(new CatalogUpdate(updates.Count == 0 ? "0" : updates[^1].Version, version, archive, files));
        }

        var catalog = new ClientCatalog(settings.ClientVersion, package, packageFiles, updates);
        foreach (var file in packageFiles)
        {
            catalog.PackagePaths[file.Path] = Path.Combine(clientDirectory, file.Path);
            catalog.CurrentPaths[file.Path] = catalog.PackagePaths[file.Path];
            catalog._currentFiles[file.Path] = file;
        }

        foreach (var (folder, update) in folders.Zip(updates))
        {
            foreach (var file in update.Files)
            {
                catalog.CurrentPaths[file.Path] = Path.Combine(folder, file.Path);
                catalog._currentFiles[file.Path] = file;
            }
        }

        return catalog;
    }

    public object Manifest(string baseUrl) => new
    {
        ClientVersion,
        UpdateVersion = Updates.Count == 0 ? "0" : Updates[^1].Version,
        PackageUrl = baseUrl + "/files/archives/" + Package.Name,
        PackageSha256 = Package.Sha256,
        PackageSize = Package.Content.LongLength,
        PackageIsBase = true,
        PackageUpdateVersion = "0",
        PackageFiles,
        PackageFileBaseUrl = baseUrl + "/files/package/",
        FileBaseUrl = baseUrl + "/files/current/",
        Files = _currentFiles.Values.OrderBy(file => file.Path, StringComparer.Ordinal),
        Updates = Updates.Select(update => new
        {
            update.FromVersion,
            update.Version,
            PackageUrl = baseUrl + "/files/archives/" + update.Archive.Name,
            PackageSha256 = update.Archive.Sha256,
            PackageSize = update.Archive.Content.LongLength,
            update.Files
        })
    };

    private static CatalogArchive Publish(string folder, string name, out List<CatalogFile> files)
    {
        files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(path => Describe(path, Path.GetRelativePath(folder, path).Replace('\\', '/')))
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList();
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in files)
            {
                zip.CreateEntryFromFile(Path.Combine(folder, file.Path), file.Path);
            }
        }

        var content = buffer.ToArray();
        return new CatalogArchive(name, content, Sha256(content));
    }

    internal static CatalogFile Describe(string path, string relativePath)
        => new(relativePath, new FileInfo(path).Length, Sha256(File.ReadAllBytes(path)));

    private static string Sha256(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
}
