/*
 * Classifies client-relative paths. Excluded paths are not treated as client content, and
 * preserved paths are kept as local data. RemoveExcludedFiles applies the exclusion to files in
 * the game root. A path can be both excluded and preserved, such as MassBlessing.ini.
 */
namespace GaldaDex.Services;

public static class ClientContentPolicy
{
    private static readonly string[] PreservedEntries =
    [
        ".crash-reports",
        "ScreenShots",
        "Data/Etc/Character",
        "Data/Etc/MultipleBuff",
        "MassBlessing.ini",
        "Data/Etc/MassBlessing.ini"
    ];

    // Files at the client root that are not client content.
    // RELEASE-NOTES-<version>.txt is matched by pattern.
    private static readonly HashSet<string> ExcludedRootFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "DefaultMod.txt",
        "ip.dta",
        "lccnct.dta",
        "luncher.dat",
        "ModEXT.txt",
        "RELEASE_INFO.txt",
        "SHA256SUMS.txt",
        "sl.dta",
        "start.bat",
        "vtm.brn"
    };

    public static bool IsExcluded(string relativePath)
    {
        // Backslashes become slashes and leading slashes are dropped, so \Bin\Local\x.dat is
        // compared as Bin/Local/x.dat.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        if (normalized.Equals("CLIENT-RESOURCES.json", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("MassBlessing.ini", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Data/Etc/MassBlessing.ini", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("Bin/Local/", StringComparison.OrdinalIgnoreCase) ||
            ClientCleanupService.AuthoringRules.Any(rule => rule.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase)) ||
            ClientCleanupService.LegacyAddonRules.Any(rule => rule.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // After the full-path checks, only root-level names are tested against the file list, so
        // Data/ip.dta is kept while ip.dta is excluded.
        // Only files directly at the root can be excluded; any path with a separator after
        // normalising, such as "Data/ip.dta", is kept.
        if (normalized.Contains('/'))
        {
            return false;
        }

        // Without parentheses, && binds tighter than ||, so this reads as: a listed name, or a
        // name that both starts with the prefix and ends in ".txt".
        return ExcludedRootFiles.Contains(normalized) ||
               normalized.StartsWith("RELEASE-NOTES-", StringComparison.OrdinalIgnoreCase) &&
               normalized.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPreserved(string relativePath)
    {
        // Appending a slash to each entry keeps ScreenShotsOld from matching ScreenShots, while
        // ScreenShots/a.png still matches.
        // Matches an entry itself or anything below it; the trailing slash stops "ScreenShotsOld"
        // from matching "ScreenShots".
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        return PreservedEntries.Any(entry =>
            normalized.Equals(entry, StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(entry + "/", StringComparison.OrdinalIgnoreCase));
    }

    public static void RemoveExcludedFiles(string gameRoot)
    {
        if (!Directory.Exists(gameRoot))
        {
            return;
        }

        // Only the top directory is scanned, matching the root-only rule in IsExcluded.
        // Only top-level files are checked, by their bare name, and a preserved file is kept even
        // when it is also excluded. The read-only flag is cleared because File.Delete refuses
        // read-only files. Any failure leaves that file in place and does not stop the loop.
        foreach (var path in Directory.EnumerateFiles(gameRoot, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            if (!IsExcluded(name) || IsPreserved(name))
            {
                continue;
            }

            try
            {
                // The read-only flag is cleared first because File.Delete fails on read-only
                // files.
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }

                File.Delete(path);
            }
            catch
            {
                // Best-effort cleanup.
            }
        }
    }
}
