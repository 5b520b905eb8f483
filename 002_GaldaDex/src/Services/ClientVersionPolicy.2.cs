using GaldaDex.Models;

namespace GaldaDex.Services;

public static class ClientVersionPolicy
{
    public static bool IsCurrent(LocalVersion installed, RemoteManifest published)
    {
        // Blank update versions count as "0" on both sides, so an empty local value equals a
        // published "0".
        return installed.ClientVersion.Equals(published.ClientVersion, StringComparison.OrdinalIgnoreCase) &&
               Normalize(installed.UpdateVersion).Equals(
                   Normalize(published.UpdateVersion),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank installed client version never requires a base install, even when the published one
    /// differs.
    /// </summary>
    public static bool RequiresBaseInstall(LocalVersion installed, RemoteManifest published)
    {
        return !string.IsNullOrWhiteSpace(installed.ClientVersion) &&
               !string.Equals(installed.ClientVersion, published.ClientVersion, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "0" : value.Trim();
    }
}
