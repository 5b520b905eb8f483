using System.Net;
using GaldaDex.Models;
using GaldaDex.Services;
using Xunit;

namespace GaldaDex.Tests;

public sealed class ManifestClientTests : IClassFixture<LauncherServerFixture>, IDisposable
{
    private readonly LauncherServerFixture _server;
    private readonly ManifestClient _client;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "galdadex-game-" + Guid.NewGuid().ToString("N"));

    public ManifestClientTests(LauncherServerFixture server)
    {
        _server = server;
        _client = new ManifestClient(server.Settings);
        Directory.CreateDirectory(_root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task InstallingIntoAnEmptyFolderGivesTheBaseChangedByBothUpdates()
    {
        var manifest = await _client.GetManifestAsync(default);

        await Updater().InstallCurrentAsync(manifest, null, new DownloadPauseController(), default);

        var expected = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var folder in new[] { "client", "updates/1-1.0.1", "updates/2-1.0.2" })
        {
            var source = Path.Combine(_server.DataDirectory, folder);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                expected[Path.GetRelativePath(source, file)] = File.ReadAllText(file);
            }
        }

        Assert.Equal(expected, GameFiles().ToDictionary(path => path, path => File.ReadAllText(Path.Combine(_root, path))));
        Assert.Equal("1.0.2", new VersionService(_root).ReadState(manifest.ClientVersion).UpdateVersion);
    }

    [Fact]
    public async Task ADownloadCutShortResumesFromItsPartFile()
    {
        var manifest = await _client.GetManifestAsync(default);
        using var http = new HttpClient();
        var whole = await http.GetByteArrayAsync(manifest.PackageUrl);
        var destination = Path.Combine(_root, "client.zip");
        // The kept bytes are marked: had they been fetched again, the marks would be gone.
        var kept = Enumerable.Repeat((byte)0xAA, whole.Length / 2).ToArray();
        File.WriteAllBytes(destination + ".part", kept);

        await _client.DownloadPackageAsync(manifest, destination, null, new DownloadPauseController(), default);

        Assert.Equal(kept.Concat(whole.Skip(kept.Length)), File.ReadAllBytes(destination));
        Assert.False(File.Exists(destination + ".part"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(5)]
    public async Task APartFileNotShorterThanTheArchiveIsFetchedAgain(int extraBytes)
    {
        var manifest = await _client.GetManifestAsync(default);
        var destination = Path.Combine(_root, "client.zip");
        File.WriteAllBytes(destination + ".part", new byte[manifest.PackageSize + extraBytes]);

        await _client.DownloadPackageAsync(manifest, destination, null, new DownloadPauseController(), default);

        Assert.Equal(manifest.PackageSha256, await IntegrityService.ComputeSha256Async(destination, default));
    }

    [Fact]
    public async Task APausedDownloadWaitsUntilResumed()
    {
        var manifest = await _client.GetManifestAsync(default);
        var destination = Path.Combine(_root, "client.zip");
        var pause = new DownloadPauseController();
        pause.Pause();

        var download = _client.DownloadPackageAsync(manifest, destination, null, pause, default);
        Assert.NotSame(download, await Task.WhenAny(download, Task.Delay(300)));
        Assert.False(File.Exists(destination));

        pause.Resume();
        await download.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(manifest.PackageSha256, await IntegrityService.ComputeSha256Async(destination, default));
    }

    [Fact]
    public async Task ApplyingUpdatesFromTheFirstUpdateFetchesOnlyTheSecond()
    {
        var manifest = await _client.GetManifestAsync(default);
        var atFirstUpdate = await _client.GetManifestAsync(default);
        atFirstUpdate.UpdateVersion = atFirstUpdate.Updates[0].Version;
        await Updater().InstallCurrentAsync(atFirstUpdate, null, new DownloadPauseController(), default);
        // Only the first update ships this file, so it stays away unless that update is applied again.
        File.Delete(Path.Combine(_root, "Data/Quest/quests.txt"));
        var progress = new ProgressRecorder();

        await Updater().ApplyUpdatesAsync(manifest, progress, new DownloadPauseController(), default);

        Assert.False(File.Exists(Path.Combine(_root, "Data/Quest/quests.txt")));
        Assert.Equal(
            File.ReadAllText(Path.Combine(_server.DataDirectory, "updates/2-1.0.2/Data/World/town.txt")),
            File.ReadAllText(Path.Combine(_root, "Data/World/town.txt")));
        Assert.Equal("1.0.2", new VersionService(_root).ReadState(manifest.ClientVersion).UpdateVersion);
        var downloads = progress.Reports.Where(report => report.Message == "DownloadingClientUpdate").ToList();
        Assert.All(downloads, report => Assert.Equal(manifest.Updates[1].PackageSize, report.BytesTotal));
        Assert.Equal(100, downloads[^1].Percent);
    }

    [Fact]
    public async Task ReconcilingPutsBackADeletedAndAResizedFile()
    {
        var manifest = await _client.GetManifestAsync(default);
        await Updater().InstallCurrentAsync(manifest, null, new DownloadPauseController(), default);
        var before = GameFiles().ToDictionary(path => path, path => File.ReadAllText(Path.Combine(_root, path)));
        File.Delete(Path.Combine(_root, "Data/Quest/quests.txt"));
        File.WriteAllText(Path.Combine(_root, "Data/World/town.txt"), "town=");

        var repaired = await Updater().ReconcileExistingClientAsync(manifest, null, new DownloadPauseController(), default);

        Assert.Equal(2, repaired);
        Assert.Equal(before, GameFiles().ToDictionary(path => path, path => File.ReadAllText(Path.Combine(_root, path))));
    }

    [Fact]
    public async Task ReconcilingRepairsFromAnUpdateArchiveThatCarriesAVersionMarker()
    {
        var data = _root + "-server";
        LauncherServerFixture.CopyDirectory(_server.DataDirectory, data);
        Directory.CreateDirectory(Path.Combine(data, "updates/1-1.0.1/.galdadex"));
        File.WriteAllText(Path.Combine(data, "updates/1-1.0.1/.galdadex/client.version.json"), "{}");
        await using var server = LauncherServer.LauncherServerHost.Create(data, "http://127.0.0.1:0");
        await server.StartAsync();
        var client = new ManifestClient(new LauncherSettings { ManifestUrl = server.Urls.First() + "/api/manifest" });
        var manifest = await client.GetManifestAsync(default);
        // The archive carries the marker, while the manifest lists the client's own files only.
        manifest.Updates[0].Files.RemoveAll(file => file.Path.StartsWith(".galdadex/", StringComparison.Ordinal));
        var updater = new ArchiveUpdateService(_root, client, new VersionService(_root));
        await updater.InstallCurrentAsync(manifest, null, new DownloadPauseController(), default);
        File.Delete(Path.Combine(_root, "Data/Quest/quests.txt"));

        Assert.Equal(1, await updater.ReconcileExistingClientAsync(manifest, null, new DownloadPauseController(), default));

        Assert.True(File.Exists(Path.Combine(_root, "Data/Quest/quests.txt")));
        Assert.Equal("1.0.2", new VersionService(_root).ReadState(manifest.ClientVersion).UpdateVersion);
        Directory.Delete(data, true);
    }

    [Theory]
    [InlineData("broken chain")]
    [InlineData("update checksum")]
    [InlineData("package checksum")]
    public async Task BadArchivesAreRefusedBeforeAGameFileIsWritten(string fault)
    {
        var manifest = await _client.GetManifestAsync(default);
        var updater = Updater();
        switch (fault)
        {
            case "broken chain":
                manifest.Updates.RemoveAt(0);
                break;
            case "update checksum":
                manifest.Updates[0].PackageSha256 = new string('0', 64);
                break;
            default:
                manifest.PackageSha256 = new string('0', 64);
                break;
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => fault == "package checksum"
            ? updater.InstallCurrentAsync(manifest, null, new DownloadPauseController(), default)
            : updater.ApplyUpdatesAsync(manifest, null, new DownloadPauseController(), default));

        Assert.Empty(GameFiles());
    }

    [Fact]
    public async Task ARepairFileComesFromTheFileBaseUrl()
    {
        var manifest = await _client.GetManifestAsync(default);
        var file = manifest.Files.Single(candidate => candidate.Path == "Data/Sound/Ambient Town.txt");
        var destination = Path.Combine(_root, "ambient.txt");

        await _client.DownloadRepairFileAsync(manifest, file, destination, 0, file.Size, null, new DownloadPauseController(), default, "DownloadingRepairFiles");

        Assert.Equal(file.Sha256, await IntegrityService.ComputeSha256Async(destination, default));
    }

    [Fact]
    public async Task SignInGivesATokenThatTheSessionCheckAcceptsUntilSignOut()
    {
        var refused = await Assert.ThrowsAsync<LauncherApiException>(() => _client.SignInAsync("player", "wrong-password", default));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var onlineBefore = (await _client.GetStatusAsync(default)).OnlineNow;

        var auth = await _client.SignInAsync("player", "sample-password", default);
        var session = await _client.CheckSessionAsync(auth.Token, default);
        Assert.True(session.Authenticated);
        Assert.Equal(auth.UserName, session.UserName);
        Assert.Equal(onlineBefore + 1, (await _client.GetStatusAsync(default)).OnlineNow);

        await _client.SignOutAsync(auth.Token, default);
        Assert.False((await _client.CheckSessionAsync(auth.Token, default)).Authenticated);
        Assert.Equal(onlineBefore, (await _client.GetStatusAsync(default)).OnlineNow);
    }

    private ArchiveUpdateService Updater() => new(_root, _client, new VersionService(_root));

    /// <summary>Game files relative to the root, leaving out the launcher's own .galdadex folder.</summary>
    private IEnumerable<string> GameFiles() => Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(_root, path))
        .Where(path => !path.StartsWith(".galdadex", StringComparison.Ordinal))
        .Order(StringComparer.Ordinal);
}

/// <summary>Keeps every progress report, in order.</summary>
internal sealed class ProgressRecorder : IProgress<OperationProgress>
{
    public List<OperationProgress> Reports { get; } = new();

    public void Report(OperationProgress value)
    {
        lock (Reports)
        {
            Reports.Add(value);
        }
    }
}
