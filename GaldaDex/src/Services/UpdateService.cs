/*
 * Installs or repairs a game client under one root directory from a remote manifest. InstallAsync
 * downloads a full zip into .galdadex/downloads, extracts only the entries the manifest publishes,
 * then prunes content and records the version. RepairAsync asks the integrity service which files
 * are wrong, stages fresh copies under .galdadex/repair/<version>, checks each by size and
 * SHA-256, and only then moves them into place. Both paths then share the same pruning order:
 * manifest deletions, then unpublished files, then excluded files. Paths taken from the manifest
 * or the archive are resolved with PathGuard.ResolveInside against the root.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using GaldaDex.Models;
using Microsoft.Win32;

namespace GaldaDex.Services;

public sealed class UpdateService
{
    private readonly string _gameRoot;
    private readonly ManifestClient _client;
    private readonly IntegrityService _integrity;
    private readonly VersionService _version;

    public UpdateService(string gameRoot, ManifestClient client, IntegrityService integrity, VersionService version)
    {
        // The root is made absolute so that later Path.GetRelativePath and ResolveInside calls all
        // work from the same full form.
        _gameRoot = Path.GetFullPath(gameRoot);
        _client = client;
        _integrity = integrity;
        _version = version;
    }

    public async Task InstallAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress> progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var working = Path.Combine(_gameRoot, ".galdadex");
        var downloadDirectory = Path.Combine(working, "downloads");
        Directory.CreateDirectory(downloadDirectory);
        // The version is sanitized before it becomes a file name, so "1.2/3" yields
        // "client-1.2_3.zip".
        var package = Path.Combine(downloadDirectory, "client-" + SanitizeVersion(manifest.Version) + ".zip");
        // Cleanup in the finally block runs only when every step succeeded, so a failed or
        // cancelled install leaves the package and its .part file on disk.
        var completed = false;

        try
        {
            await _client.DownloadPackageAsync(manifest, package, progress, pauseController, cancellationToken);
            progress?.Report(new OperationProgress(0, "PreparingArchive", 0, 0, 0, 0, 0));
            await ExtractDirectlyAsync(package, manifest, progress, cancellationToken);

            progress?.Report(new OperationProgress(0, "RemovingObsoleteFiles", 0, 0, 0, 0, 0));
            // Manifest deletions run before the unpublished-file sweep, so their directories are
            // removed recursively rather than one file at a time.
            RemoveManifestDeletePaths(manifest.Delete, cancellationToken);
            RemoveUnexpectedClientContent(manifest, progress, cancellationToken);
            ClientContentPolicy.RemoveExcludedFiles(_gameRoot);
            progress?.Report(new OperationProgress(0, "FinalizingInstallation", 0, 0, 0, 0, 0));
            // The version marker is written only after all file work, so an earlier exception
            // leaves the previous marker in place.
            _version.Write(manifest.Version);
            progress?.Report(new OperationProgress(100, "FinalizingInstallation", 0, 0, 0, 0, 0));
            completed = true;
        }
        finally
        {
            if (completed)
            {
                progress?.Report(new OperationProgress(0, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
                DeleteFileImmediately(package);
                DeleteFileImmediately(package + ".part");
                TryDeleteEmptyDirectory(downloadDirectory);
                progress?.Report(new OperationProgress(100, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
                // This is not awaited; the staging, rollback and repair folders are deleted in the
                // background after the install returns.
                ScheduleLegacyWorkspaceCleanup(working);
            }
        }
    }

    public async Task RepairAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress> progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken,
        bool isVersionUpdate = false)
    {
        var issues = await _integrity.VerifyForRepairAsync(manifest, progress, cancellationToken);
        // The keys are normalized and case-insensitive, so "Data\A.pak" and "data/a.pak" are one
        // key, and two manifest entries that normalize alike make ToDictionary throw.
        var filesByPath = manifest.Files
            .Where(manifestFile => !ClientContentPolicy.IsExcluded(manifestFile.Path))
            .ToDictionary(
                manifestFile => NormalizeRelativePath(manifestFile.Path),
                StringComparer.OrdinalIgnoreCase);

        // Issues with no manifest entry, including excluded paths, are dropped, and repeated
        // issues for one file collapse to a single download.
        var repairFiles = issues
            .Select(issue => filesByPath.TryGetValue(NormalizeRelativePath(issue.RelativePath), out var manifestFile)
                ? manifestFile
                : null)
            .Where(manifestFile => manifestFile is not null)
            .DistinctBy(manifestFile => NormalizeRelativePath(manifestFile!.Path), StringComparer.OrdinalIgnoreCase)
            .Cast<ManifestFile>()
            .ToList();

        // Negative sizes count as zero here; EnsureRepairSpace adds 512 MiB of headroom on top.
        EnsureRepairSpace(repairFiles.Sum(manifestFile => Math.Max(0, manifestFile.Size)));

        var repairRoot = Path.Combine(_gameRoot, ".galdadex", "repair", SanitizeVersion(manifest.Version));
        Directory.CreateDirectory(repairRoot);
        // Each file counts as at least one byte so empty files still move progress; sizes 0 and
        // 100 give a total of 101.
        var totalBytes = repairFiles.Sum(manifestFile => Math.Max(1, manifestFile.Size));
        long completedBytes = 0;
        var downloadMessage = isVersionUpdate ? "DownloadingClientUpdateFiles" : "DownloadingRepairFiles";
        var applyMessage = isVersionUpdate ? "ApplyingClientUpdateFiles" : "ApplyingRepairFiles";
        foreach (var file in repairFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var staged = PathGuard.ResolveInside(repairRoot, file.Path);
            // A staged copy left by an earlier attempt is reused when it already matches size and
            // hash, so the download is skipped.
            if (!await IsValidStagedFileAsync(staged, file, cancellationToken))
            {
                // Stale staged and .part files are removed so the download starts clean.
                DeleteFileImmediately(staged);
                DeleteFileImmediately(staged + ".part");
                await _client.DownloadRepairFileAsync(manifest, file, staged, completedBytes, totalBytes, progress, pauseController, cancellationToken, downloadMessage);
                // A file that still fails after download aborts the whole repair before any staged
                // file reaches the game root.
                if (!await IsValidStagedFileAsync(staged, file, cancellationToken))
                {
                    throw new InvalidDataException("Downloaded client file is invalid: " + file.Path);
                }
            }
            // The running total is handed to the next download as its progress offset.
            completedBytes += Math.Max(1, file.Size);
        }

        progress?.Report(new OperationProgress(0, applyMessage, 0, 0, 0, 0, repairFiles.Count));
        // Applying starts only after every file is staged and verified.
        for (var index = 0; index < repairFiles.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = repairFiles[index];
            var staged = PathGuard.ResolveInside(repairRoot, file.Path);
            var destination = PathGuard.ResolveInside(_gameRoot, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Read-only, hidden and system flags are cleared so the overwriting move is not
            // refused by the existing target.
            ClearBlockingFileAttributes(destination);
            File.Move(staged, destination, true);
            // With three files, the second move reports 200/3, about 66.7 percent.
            progress?.Report(new OperationProgress(((index + 1) * 100.0) / Math.Max(1, repairFiles.Count), applyMessage, 0, 0, 0, index + 1, repairFiles.Count));
        }

        progress?.Report(new OperationProgress(0, "RemovingObsoleteFiles", 0, 0, 0, 0, 0));
        RemoveManifestDeletePaths(manifest.Delete, cancellationToken);
        RemoveUnexpectedClientContent(manifest, progress, cancellationToken);
        ClientContentPolicy.RemoveExcludedFiles(_gameRoot);
        // The install is recorded only when something changed or the call is a version update; if
        // recording returns false, the integrity cache is cleared instead.
        if (isVersionUpdate || repairFiles.Count > 0)
        {
            var recorded = _integrity.RecordVerifiedInstall(manifest, progress, cancellationToken);
            if (!recorded)
            {
                _integrity.ClearCache();
            }
        }
        var finalizeMessage = isVersionUpdate ? "FinalizingClientUpdate" : "FinalizingRepair";
        progress?.Report(new OperationProgress(0, finalizeMessage, 0, 0, 0, 0, 0));
        // The single-argument Write stores the manifest version as both client and update version.
        _version.Write(manifest.Version);
        progress?.Report(new OperationProgress(100, finalizeMessage, 0, 0, 0, 0, 0));
        progress?.Report(new OperationProgress(0, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
        // The staging folder for this version is removed, and its parent repair folder only if
        // nothing else is left in it.
        DeleteDirectoryBestEffort(repairRoot);
        TryDeleteEmptyDirectory(Path.GetDirectoryName(repairRoot));
        progress?.Report(new OperationProgress(100, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
    }

    private async Task ExtractDirectlyAsync(
        string package,
        RemoteManifest manifest,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(package);
        // Zip directory entries have an empty Name, so only file entries remain.
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
        if (entries.Count == 0)
        {
            throw new InvalidDataException("The client archive is empty.");
        }

        var expected = manifest.Files
            .Where(file => !ClientContentPolicy.IsExcluded(file.Path))
            .Select(file => NormalizeRelativePath(file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Excluded entries are added to seen as well, so duplicates are caught across all entries.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var publishedEntries = new List<(ZipArchiveEntry Entry, string Path)>();
        foreach (var entry in entries)
        {
            var normalized = NormalizeArchivePath(entry.FullName);
            // The comparison is case-insensitive after normalization, so "Data\x.dat" and
            // "data/x.dat" count as duplicates.
            if (!seen.Add(normalized))
            {
                throw new InvalidDataException("Duplicate client archive entry: " + normalized);
            }

            if (ClientContentPolicy.IsExcluded(normalized))
            {
                continue;
            }

            if (!expected.Contains(normalized))
            {
                throw new InvalidDataException("Client archive contains an unpublished file: " + normalized);
            }

            publishedEntries.Add((entry, normalized));
        }

        // Every published, non-excluded path must appear in the archive; the first absent one is
        // reported.
        var missing = expected.FirstOrDefault(item => !seen.Contains(item));
        if (missing is not null)
        {
            throw new InvalidDataException("Client archive is missing a published file: " + missing);
        }

        // Counting empty entries as one byte keeps progress moving; the Math.Max guard also covers
        // a total of zero.
        var total = publishedEntries.Sum(tuple => Math.Max(1L, tuple.Entry.Length));
        long done = 0;
        // All validation above finishes before this loop, so a rejected archive writes nothing
        // into the game root.
        foreach (var item in publishedEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = PathGuard.ResolveInside(_gameRoot, item.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            ClearBlockingFileAttributes(destination);
            await using var source = item.Entry.Open();
            // FileMode.Create truncates an existing file, so each entry fully replaces what was
            // there.
            await using var target = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                256 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            await source.CopyToAsync(target, 256 * 1024, cancellationToken);
            done += Math.Max(1L, item.Entry.Length);
            progress?.Report(new OperationProgress((done * 100.0) / Math.Max(1L, total), "ExtractingArchive", done, total, 0, 0, 0));
        }
    }

    private async Task<bool> IsValidStagedFileAsync(string path, ManifestFile manifestFile, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            // The size check comes first so that files of the wrong length are never hashed.
            if (!info.Exists || info.Length != manifestFile.Size)
            {
                return false;
            }

            var hash = await IntegrityService.ComputeSha256Async(path, cancellationToken);
            return hash.Equals(manifestFile.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any other failure, such as a locked file or a missing folder, counts as invalid,
            // which leads to a fresh download.
            return false;
        }
    }

    private void RemoveUnexpectedClientContent(
        RemoteManifest manifest,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        var expected = manifest.Files
            .Where(file => !ClientContentPolicy.IsExcluded(file.Path))
            .Select(file => NormalizeRelativePath(file.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        var directories = new List<string>();
        var reparsePoints = new List<string>();
        // An explicit stack drives a depth-first walk of the whole root without recursion.
        var pending = new Stack<string>();
        pending.Push(_gameRoot);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = new DirectoryInfo(pending.Pop());
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                var relative = NormalizeRelativePath(Path.GetRelativePath(_gameRoot, entry.FullName));
                // Skipped entries are not descended into; only the top-level .galdadex matches,
                // because the whole relative path is compared.
                if (relative.Equals(".galdadex", StringComparison.OrdinalIgnoreCase) ||
                    ClientContentPolicy.IsPreserved(relative))
                {
                    continue;
                }

                // Links and junctions are listed but never followed, so the walk stays inside the
                // tree; they are deleted later whether or not the manifest lists them.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    reparsePoints.Add(entry.FullName);
                    continue;
                }

                if (entry is DirectoryInfo subdirectory)
                {
                    directories.Add(subdirectory.FullName);
                    pending.Push(subdirectory.FullName);
                }
                else if (entry is FileInfo file)
                {
                    files.Add(file.FullName);
                }
            }
        }

        var unexpected = files
            .Where(path => !expected.Contains(NormalizeRelativePath(Path.GetRelativePath(_gameRoot, path))))
            .Concat(reparsePoints)
            .ToList();
        for (var index = 0; index < unexpected.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = unexpected[index];
            // A directory link is removed with a non-recursive delete; file links go through the
            // file branch.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, false);
            }
            else
            {
                ClearBlockingFileAttributes(path);
                File.Delete(path);
            }
            progress?.Report(new OperationProgress(((index + 1) * 100.0) / Math.Max(1, unexpected.Count), "RemovingObsoleteFiles", 0, 0, 0, index + 1, unexpected.Count));
        }

        // Sorting by descending path length puts children before parents, so "a/b" is removed
        // before "a" can be checked for emptiness.
        foreach (var directory in directories.OrderByDescending(path => path.Length))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only directories left empty are removed; any directory still holding expected or
            // preserved content stays.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }

        progress?.Report(new OperationProgress(100, "RemovingObsoleteFiles", 0, 0, 0, unexpected.Count, unexpected.Count));
    }

    private void EnsureRepairSpace(long downloadBytes)
    {
        // Without a root to measure, the check is skipped and repair proceeds.
        var root = Path.GetPathRoot(_gameRoot);
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        var drive = new DriveInfo(root);
        // 512 MiB is 536,870,912 bytes, so a 100 MiB repair needs about 612 MiB free.
        var requiredHeadroom = 512L * 1024 * 1024;
        var required = downloadBytes + requiredHeadroom;
        var available = drive.AvailableFreeSpace;
        if (available < required)
        {
            throw new IOException($"Not enough free space for client repair. Required: {required}; available: {available}.");
        }
    }

    private static string NormalizeArchivePath(string entryName)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\data\x.pak" becomes
        // "data/x.pak".
        var normalized = entryName.Replace('\\', '/').TrimStart('/');
        // Rejects empty segments, "." and "..", and any colon, which also covers drive letters and
        // alternate streams. It also refuses entries aimed at the .galdadex workspace, so an
        // archive cannot overwrite launcher state.
        if (normalized.Length == 0 ||
            normalized.Contains(':') ||
            normalized.Split('/').Any(part => part.Length == 0 || part == "." || part == "..") ||
            normalized.Equals(".galdadex", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(".galdadex/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsafe client archive entry: " + normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Both ends are trimmed, so "/a\b/" becomes "a/b"; unlike NormalizeArchivePath, no segments
    /// are checked here.
    /// </summary>
    private static string NormalizeRelativePath(string relative) =>
        relative.Replace('\\', '/').Trim('/');

    private void RemoveManifestDeletePaths(IEnumerable<string> deletePaths, CancellationToken cancellationToken)
    {
        // Distinct compares the raw strings, so "a/b" and "a\b" are both processed and the second
        // finds nothing left to delete.
        foreach (var raw in deletePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = NormalizeRelativePath(raw);
            // Delete paths that point into the workspace are ignored, so a manifest cannot remove
            // launcher state.
            if (normalized.Equals(".galdadex", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith(".galdadex/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var resolved = PathGuard.ResolveInside(_gameRoot, normalized);
            ClearBlockingFileAttributes(resolved);
            if (File.Exists(resolved)) File.Delete(resolved);
            else if (Directory.Exists(resolved)) Directory.Delete(resolved, recursive: true);
        }
    }

    private static void ClearBlockingFileAttributes(string path)
    {
        // Directories fail File.Exists, so only files have their attributes touched.
        if (!File.Exists(path))
        {
            return;
        }

        var attributes = File.GetAttributes(path);
        var blocking = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
        if ((attributes & blocking) != 0)
        {
            // Only these three flags are cleared; all other attributes are kept as they were.
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System);
        }
    }

    /// <summary>
    /// Only I/O and access errors are swallowed; other exceptions still propagate.
    /// </summary>
    private static void DeleteFileImmediately(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Every exception is swallowed, so leftover folders never fail the operation.
    /// </summary>
    private static void DeleteDirectoryBestEffort(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void ScheduleLegacyWorkspaceCleanup(string working)
    {
        // The task is discarded; DeleteDirectoryBestEffort swallows errors, so a failure only
        // leaves the folder behind.
        _ = Task.Run(() =>
        {
            foreach (var directory in new[]
            {
                "staging",
                "rollback",
                "repair"
            })
            {
                DeleteDirectoryBestEffort(Path.Combine(working, directory));
            }
        });
    }

    /// <summary>
    /// Any character other than a letter, digit, hyphen or dot becomes an underscore, so "1.2
    /// beta/3" becomes "1.2_beta_3".
    /// </summary>
    private static string SanitizeVersion(string version) =>
        string.Concat(version.Select(character => char.IsLetterOrDigit(character) || character is '-' or '.' ? character : '_'));
}
