/*
 * Stand-in for the launcher-update part of the launcher server. It offers the launcher build in
 * data/launcher/GaldaDex.exe: the version, required flag and changelogs come from
 * data/launcher/launcher.json, read on each request; the size and SHA-256 are computed from the
 * file at start. The file itself is served at /api/launcher/download.
 */
using System.Text.Json;

namespace LauncherServer;

public static class LauncherUpdateEndpoint
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapLauncherUpdate(this WebApplication app, string dataDirectory)
    {
        var directory = Path.GetFullPath(Path.Combine(dataDirectory, "launcher"));
        var launcherPath = Path.Combine(directory, "GaldaDex.exe");
        var releasePath = Path.Combine(directory, "launcher.json");
        var launcher = ClientCatalog.Describe(launcherPath, "GaldaDex.exe");

        app.MapGet("/api/launcher/update", (HttpRequest request) =>
        {
            var release = JsonSerializer.Deserialize<LauncherRelease>(File.ReadAllText(releasePath), JsonOptions)!;
            return Results.Json(new
            {
                latestVersion = release.Version,
                required = release.Required,
                size = launcher.Size,
                url = $"{request.Scheme}://{request.Host}/api/launcher/download",
                sha256 = launcher.Sha256,
                changelogRu = release.ChangelogRu,
                changelogEn = release.ChangelogEn
            });
        });
        app.MapGet("/api/launcher/download", () => Results.File(launcherPath, "application/octet-stream"));
    }

    private sealed record LauncherRelease(string Version, bool Required, List<string> ChangelogRu, List<string> ChangelogEn);
}
