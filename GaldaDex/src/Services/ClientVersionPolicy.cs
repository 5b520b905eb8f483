/*
 * Compares installed and published versions case-insensitively. The client is current only when
 * both the client version and the update version match, and a blank update version is read as "0".
 * A base install is required only when an installed client version exists and differs from the
 * published one.
 */
using GaldaDex.Models;

namespace GaldaDex.Services;

public static class ClientVersionPolicy
{
    // Blank update versions count as "0" on both sides, so an empty local value equals a
    // published "0".
    public static bool IsCurrent(LocalVersion installed, RemoteManifest published) =>
        installed.ClientVersion.Equals(published.ClientVersion, StringComparison.OrdinalIgnoreCase) &&
        Normalize(installed.UpdateVersion).Equals(Normalize(published.UpdateVersion), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank installed client version never requires a base install, even when the published one
    /// differs.
    /// </summary>
    public static bool RequiresBaseInstall(LocalVersion installed, RemoteManifest published) =>
        !string.IsNullOrWhiteSpace(installed.ClientVersion) &&
        !installed.ClientVersion.Equals(published.ClientVersion, StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "0" : value.Trim();
}
