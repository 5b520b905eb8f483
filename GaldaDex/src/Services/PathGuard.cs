namespace GaldaDex.Services;

public static class PathGuard
{
    /// <summary>
    /// Gives the full path of relative under root; a rooted path, a drive or ".." that would leave
    /// root throws.
    /// </summary>
    public static string ResolveInside(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalized = relative.Replace('\\', '/');
        if (Path.IsPathRooted(normalized) || normalized.Contains(':'))
        {
            throw new InvalidDataException("The path must be relative: " + relative);
        }

        var full = Path.GetFullPath(Path.Combine(fullRoot, normalized));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The path leaves its folder: " + relative);
        }

        return full;
    }
}
