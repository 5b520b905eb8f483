using GaldaDex.Models;
using LauncherServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace GaldaDex.Tests;

/// <summary>
/// Runs the stand-in launcher server (stubs/LauncherServer) in this process on 127.0.0.1 with a
/// free port, over a temporary copy of its data folder. Use it with IClassFixture.
/// </summary>
public sealed class LauncherServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "launcher-server-" + Guid.NewGuid().ToString("N"));

    public string BaseUrl { get; private set; } = "";

    public LauncherSettings Settings { get; private set; } = new();

    public async Task InitializeAsync()
    {
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "data"), DataDirectory);
        _app = LauncherServerHost.Create(DataDirectory, "http://127.0.0.1:0");
        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
        Settings = new LauncherSettings
        {
            ManifestUrl = BaseUrl + "/api/manifest",
            AuthUrl = BaseUrl + "/api/auth/login",
            SessionUrl = BaseUrl + "/api/auth/session",
            StatusUrl = BaseUrl + "/api/status",
            LogoutUrl = BaseUrl + "/api/auth/logout",
            LauncherUpdateUrl = BaseUrl + "/api/launcher/update",
            WebsiteUrl = BaseUrl + "/",
            RegisterUrl = BaseUrl + "/register",
            RequestTimeoutSeconds = 10
        };
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        Directory.Delete(DataDirectory, true);
    }

    internal static void CopyDirectory(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }
}
