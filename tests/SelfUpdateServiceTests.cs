using GaldaDex.Models;
using GaldaDex.Services;
using Xunit;

namespace GaldaDex.Tests;

public class SelfUpdateServiceTests : IClassFixture<LauncherServerFixture>
{
    private readonly LauncherServerFixture _server;

    public SelfUpdateServiceTests(LauncherServerFixture server)
    {
        _server = server;
    }

    [Theory]
    [InlineData("1.54.0", true)]
    [InlineData("1.53.0", false)]
    [InlineData("1.53.0.0", false)]
    [InlineData("1.52.9", false)]
    [InlineData("latest", false)]
    public async Task CheckOffersOnlyANewerVersion(string latestVersion, bool offered)
    {
        SetServedVersion(latestVersion);

        var service = new SelfUpdateService(_server.Settings);
        var update = await service.CheckForUpdateAsync(CancellationToken.None);

        Assert.Equal("1.53.0", service.CurrentVersion);
        Assert.Equal(offered, update != null);
    }

    [Fact]
    public async Task DownloadWithWrongSha256FailsAndLeavesNoNewFile()
    {
        SetServedVersion("1.54.0");
        var service = new SelfUpdateService(_server.Settings);
        var update = (await service.CheckForUpdateAsync(CancellationToken.None))!;
        update.Sha256 = new string('0', 64);
        var directory = Directory.CreateTempSubdirectory().FullName;
        var progress = new ProgressRecorder();
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                service.DownloadAndRestartAsync(update, Path.Combine(directory, "GaldaDex.exe"), progress, CancellationToken.None));

            Assert.Empty(Directory.EnumerateFileSystemEntries(directory));
            var last = progress.Reports[^1];
            Assert.Equal((update.Size, update.Size, 100.0), (last.BytesDone, last.BytesTotal, last.Percent));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void ApplyPutsTheNewFileInPlaceAndKeepsTheOldOneAsBak()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var target = Path.Combine(directory, "GaldaDex.exe");
            var downloaded = Path.Combine(directory, "GaldaDex.exe.update-1.54.0.new");
            File.WriteAllText(target, "old");
            File.WriteAllText(downloaded, "new");

            // No process has this id, so the old launcher counts as ended.
            SelfUpdateService.ReplaceLauncher(downloaded, target, int.MaxValue);

            Assert.Equal("new", File.ReadAllText(target));
            var backup = Assert.Single(Directory.GetFiles(directory, "GaldaDex.exe.update-*.bak"));
            Assert.Equal("old", File.ReadAllText(backup));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("--cleanup-update")]
    [InlineData("--apply-update GaldaDex.exe")]
    [InlineData("--apply-update GaldaDex.exe pid")]
    public void OtherArgumentsAreNotTheApplyCommand(string arguments)
    {
        Assert.False(SelfUpdateService.TryApplyUpdateCommand(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
    }

    private void SetServedVersion(string version)
    {
        File.WriteAllText(
            Path.Combine(_server.DataDirectory, "launcher", "launcher.json"),
            $$"""{ "version": "{{version}}", "required": false, "changelogRu": [], "changelogEn": [] }""");
    }
}
