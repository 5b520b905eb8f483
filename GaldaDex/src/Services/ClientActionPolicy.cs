/*
 * Picks one launcher action in a fixed order: a missing client means Install, any case-insensitive
 * version difference means Update, and only matching versions can yield Repair or Play.
 */
namespace GaldaDex.Services;

public static class ClientActionPolicy
{
    /// <summary>
    /// Order decides precedence: a missing install wins over a version mismatch, which wins over
    /// integrity problems.
    /// </summary>
    public static ClientPrimaryAction Determine(
        bool clientInstalled,
        string localVersion,
        string remoteVersion,
        bool hasIntegrityIssues)
    {
        if (!clientInstalled)
        {
            return ClientPrimaryAction.Install;
        }

        // Any textual difference, ignoring case, means Update; no older or newer ordering is
        // applied.
        if (!localVersion.Equals(remoteVersion, StringComparison.OrdinalIgnoreCase))
        {
            return ClientPrimaryAction.Update;
        }

        return hasIntegrityIssues ? ClientPrimaryAction.Repair : ClientPrimaryAction.Play;
    }
}
