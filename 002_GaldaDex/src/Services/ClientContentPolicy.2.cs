using System.IO;

namespace GaldaDex.Services;

public static class ClientContentPolicy
{
    private static readonly string[] PreservedEntries =
    [
        ".crash-reports",
        "ScreenShots",
        "Data/Etc/Character",
        "Data/Etc/MultipleBuff"
    ];

    // Files at the client root that are not client content.
    // RELEASE-NOTES-<version>.txt is matched by pattern.
    private static readonly HashSet<string> ExcludedRootFiles =
        new(StringComparer.OrdinalIgnoreCase)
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
        // Only files directly at the root can be excluded; any path with a separator after
        // normalising, such as "Data/ip.dta", is kept.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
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
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        // Matches an entry itself or anything below it; the trailing slash stops "ScreenShotsOld"
        // from matching "ScreenShots".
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
        foreach (var path in Directory.EnumerateFiles(gameRoot, "*", SearchOption.TopDirectoryOnly))
        {
            if (!IsExcluded(Path.GetFileName(path)))
            {
                continue;
            }

            try
            {
                var attributes = File.GetAttributes(path);
                // The read-only flag is cleared first because File.Delete fails on read-only
                // files.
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
