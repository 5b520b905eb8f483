/*
 * Every request shares one HttpClient whose timeout comes from the settings. The JSON calls go
 * through SendAsync, which throws LauncherApiException on any non-success status. The three public
 * download methods differ only in URL, starting byte count, total and message key, and all run
 * through DownloadAsync. DownloadAsync resumes a leftover ".part" file through GetFromAsync, waits
 * on the pause controller before each read and reports progress at most every 200 ms, plus once at
 * the end.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GaldaDex.Models;

namespace GaldaDex.Services;

/// <summary>
/// The launcher's HTTP client: manifest, server status, sign-in and session calls, and the
/// resumable downloads that ArchiveUpdateService makes.
/// </summary>
public sealed class ManifestClient
{
    /// <summary>
    /// Size of both the read buffer and the FileStream buffer in DownloadAsync.
    /// </summary>
    private const int ChunkSize = 81920;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Minimum gap between progress reports during a download.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;

    public ManifestClient(LauncherSettings settings)
    {
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.RequestTimeoutSeconds) };
    }

    public Task<RemoteManifest> GetManifestAsync(CancellationToken ct)
        => SendAsync<RemoteManifest>(new HttpRequestMessage(HttpMethod.Get, _settings.ManifestUrl), ct);

    public Task<ServerStatus> GetStatusAsync(CancellationToken ct)
        => SendAsync<ServerStatus>(new HttpRequestMessage(HttpMethod.Get, _settings.StatusUrl), ct);

    /// <summary>
    /// The anonymous object is sent as a JSON body with login and password fields.
    /// </summary>
    public Task<AuthResponse> SignInAsync(string login, string password, CancellationToken ct)
        => SendAsync<AuthResponse>(
            new HttpRequestMessage(HttpMethod.Post, _settings.AuthUrl) { Content = JsonContent.Create(new { login, password }) },
            ct);

    public Task<SessionResponse> CheckSessionAsync(string token, CancellationToken ct)
        => SendAsync<SessionResponse>(WithToken(new HttpRequestMessage(HttpMethod.Get, _settings.SessionUrl), token), ct);

    /// <summary>
    /// Only the status is checked; any response body is ignored.
    /// </summary>
    public async Task SignOutAsync(string token, CancellationToken ct)
    {
        using var request = WithToken(new HttpRequestMessage(HttpMethod.Post, _settings.LogoutUrl), token);
        using var response = await _http.SendAsync(request, ct);
        EnsureSuccess(request, response);
    }

    /// <summary>
    /// The full package counts from zero, and its size from the manifest is the whole progress
    /// total.
    /// </summary>
    public Task DownloadPackageAsync(
        RemoteManifest manifest,
        string destination,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken ct)
        => DownloadAsync(manifest.PackageUrl, destination, 0, manifest.PackageSize, progress, pauseController, "DownloadingClient", ct);

    /// <summary>
    /// Progress counts from completedBytes, the finished archives before this one, within
    /// totalBytes of the whole chain.
    /// </summary>
    public Task DownloadUpdatePackageAsync(
        ClientUpdatePackage update,
        string destination,
        long completedBytes,
        long totalBytes,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken ct)
        => DownloadAsync(update.PackageUrl, destination, completedBytes, totalBytes, progress, pauseController, "DownloadingClientUpdate", ct);

    public Task DownloadRepairFileAsync(
        RemoteManifest manifest,
        ManifestFile file,
        string destination,
        long completedBytes,
        long totalBytes,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken ct,
        string message)
    {
        // Backslashes become slashes and leading slashes are dropped before each segment is
        // escaped, so slashes stay separators: \data\my file.pak becomes data/my%20file.pak.
        var segments = file.Path.Replace('\\', '/').TrimStart('/').Split('/').Select(Uri.EscapeDataString);
        var url = manifest.FileBaseUrl.TrimEnd('/') + "/" + string.Join('/', segments);
        return DownloadAsync(url, destination, completedBytes, totalBytes, progress, pauseController, message, ct);
    }

    /// <summary>
    /// Writes destination + ".part" and moves it into place once whole. An existing ".part" is
    /// resumed with a Range request: a 206 answer is appended, a 200 answer starts over, and a 416
    /// answer (the ".part" is not shorter than the file) drops the ".part" and asks again.
    /// </summary>
    private async Task DownloadAsync(
        string url,
        string destination,
        long completedBytes,
        long totalBytes,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        string message,
        CancellationToken ct)
    {
        var part = destination + ".part";
        // The length of a leftover .part is the byte offset the Range request resumes from; with
        // no .part it is 0 and no Range is sent.
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        var response = await GetFromAsync(url, existing, ct);
        // GetFromAsync returns a 416 instead of throwing only when an offset was sent, so this
        // retry from zero happens at most once.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0)
        {
            response.Dispose();
            existing = 0;
            response = await GetFromAsync(url, 0, ct);
        }

        using (response)
        {
            // A 200 means the server sent the whole file, so the .part is overwritten from the
            // start and its old bytes are not counted in progress.
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                existing = 0;
            }

            // For example, 1,000 bytes of earlier archives and a 400-byte .part start progress at
            // 1,400.
            var done = completedBytes + existing;
            var received = 0L;
            var watch = Stopwatch.StartNew();
            // Starting one interval in the past makes the first chunk report at once.
            var lastReport = -ProgressInterval;
            var buffer = new byte[ChunkSize];
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, FileOptions.Asynchronous))
            {
                while (true)
                {
                    // Checked before every read, so a pause stops the transfer between chunks.
                    await pauseController.WaitIfPausedAsync(ct);
                    var read = await source.ReadAsync(buffer, ct);
                    if (read == 0)
                    {
                        break;
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    received += read;
                    if (watch.Elapsed - lastReport >= ProgressInterval)
                    {
                        lastReport = watch.Elapsed;
                        Report(progress, message, done, totalBytes, received, watch.Elapsed);
                    }
                }
            }

            // Sent after the streams are closed, so the final count appears even when the last
            // chunk fell inside the throttle interval.
            Report(progress, message, done, totalBytes, received, watch.Elapsed);
        }

        // Reached only after the body was read to its end; an earlier exception or cancellation
        // leaves the .part for the next call to resume.
        File.Move(part, destination, true);
    }

    private async Task<HttpResponseMessage> GetFromAsync(string url, long offset, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }

        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any other failure throws from EnsureSuccess; the response is disposed as the exception
        // leaves the using block.
        if (!response.IsSuccessStatusCode && !(offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable))
        {
            using (response)
            {
                EnsureSuccess(request, response);
            }
        }

        return response;
    }

    /// <summary>
    /// Percent is done over total, so 50 of 200 bytes gives 25, and speed divides only the bytes
    /// received in this call by its elapsed time, so resumed bytes do not inflate it.
    /// </summary>
    private static void Report(IProgress<OperationProgress>? progress, string message, long done, long total, long received, TimeSpan elapsed)
        => progress?.Report(new OperationProgress(
            total > 0 ? done * 100.0 / total : 0,
            message,
            done,
            total,
            elapsed.TotalSeconds > 0 ? received / elapsed.TotalSeconds : 0));

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct) where T : new()
    {
        using (request)
        {
            using var response = await _http.SendAsync(request, ct);
            EnsureSuccess(request, response);
            // A body that deserializes to null, such as the JSON literal null, yields a
            // default-constructed T instead.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct) ?? new T();
        }
    }

    private static HttpRequestMessage WithToken(HttpRequestMessage request, string token)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private static void EnsureSuccess(HttpRequestMessage request, HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new LauncherApiException(
                $"{request.Method} {request.RequestUri} answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                response.StatusCode);
        }
    }
}
