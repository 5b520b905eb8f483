/*
 * Stand-in for the game's launcher server, which can't be had here. Over a data folder it
 * publishes the client and its update chain (see ClientCatalog), serves the archives and files
 * with Range support, signs in the users listed in users.json, keeps their tokens in memory and
 * reports a status computed from the live sessions.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace LauncherServer;

internal sealed record User(string Login, string Password, string UserName);

internal sealed record Credentials(string? Login, string? Password);

internal sealed record Session(string Login, string UserName, DateTimeOffset ExpiresAt);

public static class LauncherServerHost
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Builds the server for a data folder, listening on the given URLs; the caller starts it.
    /// </summary>
    public static WebApplication Create(string dataDirectory, string urls)
    {
        dataDirectory = Path.GetFullPath(dataDirectory);
        var catalog = ClientCatalog.Load(dataDirectory);
        var users = JsonSerializer.Deserialize<List<User>>(
                        File.ReadAllText(Path.Combine(dataDirectory, "users.json")),
                        new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? [];
        var sessions = new ConcurrentDictionary<string, Session>(StringComparer.Ordinal);
        var lastSignIns = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();

        app.MapGet("/api/manifest", (HttpRequest request) => catalog.Manifest(request.Scheme + "://" + request.Host));
        app.MapGet("/files/archives/{name}", (string name) =>
            catalog.Archives.FirstOrDefault(archive => archive.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } archive
                ? Results.Bytes(archive.Content, "application/zip", enableRangeProcessing: true)
                : Results.NotFound());
        app.MapGet("/files/package/{**path}", (string path) => ServeFile(catalog.PackagePaths, path));
        app.MapGet("/files/current/{**path}", (string path) => ServeFile(catalog.CurrentPaths, path));

        app.MapPost("/api/auth/login", (Credentials credentials) =>
        {
            var user = users.FirstOrDefault(candidate =>
                candidate.Login.Equals(credentials.Login, StringComparison.OrdinalIgnoreCase)
                && candidate.Password.Equals(credentials.Password, StringComparison.Ordinal));
            if (user is null)
            {
                return Results.Unauthorized();
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var session = new Session(user.Login, user.UserName, DateTimeOffset.UtcNow.Add(SessionLifetime));
            sessions[token] = session;
            lastSignIns[user.Login] = DateTimeOffset.UtcNow;
            return Results.Ok(new { token, userName = user.UserName, expiresAt = session.ExpiresAt.ToString("O") });
        });
        app.MapGet("/api/auth/session", (HttpRequest request) =>
            sessions.TryGetValue(BearerToken(request), out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
                ? Results.Ok(new { authenticated = true, userName = session.UserName })
                : Results.Ok(new { authenticated = false, userName = "" }));
        app.MapPost("/api/auth/logout", (HttpRequest request) =>
        {
            sessions.TryRemove(BearerToken(request), out _);
            return Results.NoContent();
        });
        app.MapGet("/api/status", () =>
        {
            var now = DateTimeOffset.UtcNow;
            return new
            {
                serverOnline = true,
                maintenance = false,
                onlineNow = sessions.Values.Where(session => session.ExpiresAt > now).Select(session => session.Login)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                online24h = lastSignIns.Values.Count(signIn => signIn > now.AddDays(-1)),
                checkedAt = now.ToString("O")
            };
        });
        // The website and its registration page, which the launcher's buttons open.
        app.MapGet("/", () => "Launcher server stand-in.");
        app.MapGet("/register", () => "Registration is not available on the launcher server stand-in.");
        app.MapLauncherUpdate(dataDirectory);
        return app;
    }

    private static IResult ServeFile(Dictionary<string, string> files, string path)
        => files.TryGetValue(path, out var physicalPath)
            ? Results.File(physicalPath, "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound();

    private static string BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : "";
    }
}
