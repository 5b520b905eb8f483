/*
 * Streams a file through SHA-256 asynchronously and returns the digest as lower-case hex, which
 * SelfUpdateService compares case-insensitively against the expected checksum.
 */
using System.Security.Cryptography;

namespace GaldaDex.Services;

public static class IntegrityService
{
    /// <summary>
    /// The lower-case hex SHA-256 of a file.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file meanwhile, and SequentialScan suits the
        // single front-to-back pass.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }
}
