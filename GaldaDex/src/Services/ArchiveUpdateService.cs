/*
 * Installs, updates and repairs a game client under a root folder, driven by server manifests. It
 * downloads zip packages, checks their SHA-256 against the manifest, and extracts them after
 * checking every entry path. It records the client and update version through the version service.
 * A fresh install extracts the full package, then walks the chain of update archives, each keyed
 * by the version it upgrades from, until the manifest's target is reached. Reconciliation first
 * brings the recorded version up to date, then re-extracts only missing or wrongly sized files
 * from the archives that list them.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using GaldaDex.Models;

namespace GaldaDex.Services;

public sealed class ArchiveUpdateService
{
    // An interrupted selective repair could update the marker before newer archives.
    private const string SelectiveRepairRecoveryVersion = "1.0.0.20";

    /// <summary>
    /// Absolute root. Every write target and the .galdadex/downloads folder are resolved against
    /// it.
    /// </summary>
    private readonly string _gameRoot;
    private readonly ManifestClient _client;
    private readonly VersionService _version;

    public ArchiveUpdateService(string gameRoot, ManifestClient client, VersionService version)
    {
        // A relative root is fixed once here against the current directory, so later changes to
        // the working directory do not move the install.
        _gameRoot = Path.GetFullPath(gameRoot);
        _client = client;
        _version = version;
    }

    /// <summary>
    /// The order matters: ApplyUpdatesAsync reads the version that InstallAsync just wrote and
    /// starts the chain from it. If the package already is the target update, ApplyUpdatesAsync
    /// returns without downloading anything.
    /// </summary>
    public async Task InstallCurrentAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        await InstallAsync(manifest, progress, pauseController, cancellationToken);
        await ApplyUpdatesAsync(manifest, progress, pauseController, cancellationToken);
    }

    /// <summary>
    /// Downloads the full client package, verifies its hash and extracts it over the root, then
    /// records the package's version. Any exception propagates, and the downloaded files are left
    /// in place.
    /// </summary>
    public async Task InstallAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var downloadDirectory = Path.Combine(_gameRoot, ".galdadex", "downloads");
        Directory.CreateDirectory(downloadDirectory);
        // The file name comes from the sanitized client version, for example "1.2/3" becomes
        // "client-1.2_3.zip".
        var package = Path.Combine(downloadDirectory, "client-" + SanitizeVersion(manifest.ClientVersion) + ".zip");
        // Set only after every step has succeeded. A failed or cancelled run keeps the package and
        // its .part file on disk.
        var completed = false;

        try
        {
            await _client.DownloadPackageAsync(manifest, package, progress, pauseController, cancellationToken);
            await VerifyArchiveAsync(package, manifest.PackageSha256, cancellationToken);
            progress?.Report(new OperationProgress(0, "PreparingArchive", 0, 0, 0, 0, 0));
            await ExtractArchiveAsync(package, progress, "ExtractingArchive", cancellationToken);
            progress?.Report(new OperationProgress(0, "FinalizingInstallation", 0, 0, 0, 0, 0));
            // A base package is recorded as update "0". Otherwise the package's own update version
            // is used, and a blank value also normalizes to "0".
            var packageUpdateVersion = manifest.PackageIsBase ? "0" : NormalizeUpdateVersion(manifest.PackageUpdateVersion);
            _version.Write(manifest.ClientVersion, packageUpdateVersion);
            // If the package already is the target update, the chain is marked complete here,
            // because ApplyUpdatesAsync will return early and never mark it. For example,
            // PackageUpdateVersion "5" and UpdateVersion " 5 " both normalize to "5".
            if (packageUpdateVersion.Equals(NormalizeUpdateVersion(manifest.UpdateVersion), StringComparison.OrdinalIgnoreCase))
            {
                _version.MarkUpdateChainComplete(
                    manifest.ClientVersion,
                    packageUpdateVersion,
                    manifest.PackageIsBase ? "" : packageUpdateVersion);
            }

            progress?.Report(new OperationProgress(100, "FinalizingInstallation", 0, 0, 0, 0, 0));
            completed = true;
        }
        finally
        {
            if (completed)
            {
                progress?.Report(new OperationProgress(0, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
                DeleteFileBestEffort(package);
                DeleteFileBestEffort(package + ".part");
                // The downloads folder is removed only if nothing else remains in it, such as
                // files left by an earlier failed run.
                TryDeleteEmptyDirectory(downloadDirectory);
                progress?.Report(new OperationProgress(100, "CleaningUpdateFiles", 0, 0, 0, 0, 0));
            }
        }
    }

    /// <summary>
    /// Walks the update chain from the recorded update version to the manifest target. It applies
    /// each archive fully and records progress after every archive, then marks the chain complete.
    /// </summary>
    public async Task ApplyUpdatesAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var state = _version.ReadState(manifest.ClientVersion);
        // With no recorded client, the client is assumed to be the manifest's base at update "0",
        // and that state is persisted before any archive is applied.
        if (string.IsNullOrWhiteSpace(state.ClientVersion))
        {
            state.ClientVersion = manifest.ClientVersion;
            state.UpdateVersion = "0";
            _version.Write(state.ClientVersion, state.UpdateVersion);
        }

        // Update archives only move between update versions of one base client, so a different
        // base cannot be brought up to date here.
        if (!state.ClientVersion.Equals(manifest.ClientVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The installed base client version does not match the server.");
        }

        var currentUpdate = NormalizeUpdateVersion(state.UpdateVersion);
        var targetUpdate = NormalizeUpdateVersion(manifest.UpdateVersion);
        // When the client is already at the target, nothing is downloaded and the chain-complete
        // marker is not touched.
        if (currentUpdate.Equals(targetUpdate, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // This throws InvalidDataException when the server's chain has a gap or a loop, before
        // anything is downloaded.
        var pending = BuildPendingUpdateChain(manifest.Updates, currentUpdate, targetUpdate);

        var downloadDirectory = Path.Combine(_gameRoot, ".galdadex", "downloads");
        Directory.CreateDirectory(downloadDirectory);
        // The total is summed up front, and completedDownloadBytes is passed as an offset, so each
        // download's progress is reported against the whole chain.
        var totalDownloadBytes = pending.Sum(package => package.PackageSize);
        var completedDownloadBytes = 0L;
        foreach (var update in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packagePath = Path.Combine(
                downloadDirectory,
                "update-" + SanitizeVersion(update.Version) + ".zip");
            var applied = false;
            try
            {
                await _client.DownloadUpdatePackageAsync(
                    update,
                    packagePath,
                    completedDownloadBytes,
                    totalDownloadBytes,
                    progress,
                    pauseController,
                    cancellationToken);
                await VerifyArchiveAsync(packagePath, update.PackageSha256, cancellationToken);
                await ExtractArchiveAsync(
                    packagePath,
                    progress,
                    "ApplyingClientUpdates",
                    cancellationToken);
                // The version is written after each archive. An interruption leaves the marker at
                // the last fully applied update, so the next run resumes the chain from there.
                _version.Write(manifest.ClientVersion, update.Version);
                completedDownloadBytes += update.PackageSize;
                applied = true;
            }
            finally
            {
                // A failed archive keeps its files, matching InstallAsync.
                if (applied)
                {
                    DeleteFileBestEffort(packagePath);
                    DeleteFileBestEffort(packagePath + ".part");
                }
            }
        }

        progress?.Report(new OperationProgress(0, "FinalizingClientUpdate", 0, 0, 0, 0, 0));
        // The state is read again to confirm that the recorded version actually reached the
        // target, rather than trusting the loop's end.
        var finalState = _version.ReadState(manifest.ClientVersion);
        if (!NormalizeUpdateVersion(finalState.UpdateVersion).Equals(targetUpdate, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The client update chain did not reach the requested version.");
        }

        // A completed chain contains every file required for the target, but
        // never replaces base/full files that a prior repair already verified.
        _version.MarkUpdateChainComplete(manifest.ClientVersion, targetUpdate, "");
        TryDeleteEmptyDirectory(downloadDirectory);
        progress?.Report(new OperationProgress(100, "FinalizingClientUpdate", 0, 0, 0, 0, 0));
    }

    /// <summary>
    /// Brings an existing install up to date and repairs missing or wrongly sized files. It returns
    /// how many such files were found. Full-package files replaced by hash are not counted.
    /// </summary>
    public async Task<int> ReconcileExistingClientAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var targetUpdate = NormalizeUpdateVersion(manifest.UpdateVersion);
        var state = _version.ReadState(manifest.ClientVersion);
        // The marker-driven update or recovery runs only when the marker is trusted and names the
        // manifest's base client. Otherwise reconciliation goes straight to the file checks.
        if (_version.HasTrustedMarker && state.ClientVersion.Equals(manifest.ClientVersion, StringComparison.OrdinalIgnoreCase))
        {
            if (!NormalizeUpdateVersion(state.UpdateVersion).Equals(targetUpdate, StringComparison.OrdinalIgnoreCase))
            {
                await ApplyUpdatesAsync(manifest, progress, pauseController, cancellationToken);
            }
            else if (!_version.IsUpdateChainComplete(manifest.ClientVersion, targetUpdate))
            {
                // Earlier launcher builds could repair a fully updated client
                // from an older archive chain while writing this marker. Replay
                // only the current manifest's newer archives once to restore
                // any nested/base package file, then mark the chain complete.
                await RecoverClientsUpdatedBySelectiveRepairAsync(
                    manifest,
                    progress,
                    pauseController,
                    cancellationToken);
            }
        }

        // Maps each client path to its manifest entry and the index of the update archive that
        // lists it. A later archive overwrites an earlier entry, so a path in Updates[0] and
        // Updates[2] maps to index 2. Paths excluded by the content policy are never checked.
        var expectedFiles = new Dictionary<string, (ManifestFile File, int PackageIndex)>(StringComparer.OrdinalIgnoreCase);
        for (var packageIndex = 0; packageIndex < manifest.Updates.Count; packageIndex++)
        {
            foreach (var file in manifest.Updates[packageIndex].Files)
            {
                var normalizedExpectedPath = NormalizeArchivePath(file.Path);
                if (ClientContentPolicy.IsExcluded(normalizedExpectedPath))
                {
                    continue;
                }

                expectedFiles[normalizedExpectedPath] = (file, packageIndex);
            }
        }

        var repairFilesByUpdate = new Dictionary<int, HashSet<string>>();
        var packageFiles = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        // Full-package files are hash-checked only when the full package is recorded as installed
        // and the package is itself the target update. Note that targetUpdate is normalized here
        // but PackageUpdateVersion is compared as given.
        var hasCompleteLocalPackage = _version.IsFullPackageInstalled(manifest.ClientVersion, manifest.PackageUpdateVersion)
            && targetUpdate.Equals(manifest.PackageUpdateVersion, StringComparison.OrdinalIgnoreCase);
        if (hasCompleteLocalPackage)
        {
            foreach (var file in manifest.PackageFiles)
            {
                var relative = NormalizeArchivePath(file.Path);
                EnsureNotLauncherContent(relative);
                // Dictionary.Add throws if the manifest lists the same path twice, ignoring case.
                packageFiles.Add(relative, file);
                var target = PathGuard.ResolveInside(_gameRoot, relative);
                // This check hashes the whole file, which is stricter than the size-only check
                // used for update files below.
                if (!await MatchesPackageFileAsync(target, file, cancellationToken))
                {
                    // The replacement is downloaded beside the target under a suffix and verified
                    // before it overwrites the target. A bad download therefore never replaces the
                    // existing file.
                    var pending = target + ".full-package-repair";
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await _client.DownloadRepairFileAsync(
                        new RemoteManifest { FileBaseUrl = manifest.PackageFileBaseUrl },
                        file,
                        pending,
                        0,
                        file.Size,
                        progress,
                        pauseController,
                        cancellationToken,
                        "DownloadingRepairFiles");
                    if (!await MatchesPackageFileAsync(pending, file, cancellationToken))
                    {
                        throw new InvalidDataException("The full package repair checksum is invalid: " + relative);
                    }

                    // Read-only, hidden or system attributes are cleared first, so they do not
                    // make the overwriting move fail.
                    ClearBlockingFileAttributes(target);
                    File.Move(pending, target, true);
                }
            }
        }

        var checkedCount = 0;
        progress?.Report(new OperationProgress(0, "CheckingExistingClient", 0, 0, 0, 0, expectedFiles.Count));
        foreach (var expected in expectedFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (packageFiles.ContainsKey(expected.Key))
            {
                // Already verified above against the exact current full package.
                continue;
            }

            var fileInfo = new FileInfo(PathGuard.ResolveInside(_gameRoot, expected.Key));
            // Only existence and length are compared. A file of the right size but wrong content
            // passes this check.
            if (!fileInfo.Exists || fileInfo.Length != expected.Value.File.Size)
            {
                // Files are grouped by archive index, so each archive is downloaded once however
                // many of its files need repair.
                if (!repairFilesByUpdate.TryGetValue(expected.Value.PackageIndex, out var selected))
                {
                    selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    repairFilesByUpdate[expected.Value.PackageIndex] = selected;
                }

                selected.Add(expected.Key);
            }

            checkedCount++;
            // Math.Max keeps the divisor at least 1 when no files are expected.
            progress?.Report(new OperationProgress(
                checkedCount * 100.0 / Math.Max(1, expectedFiles.Count),
                "CheckingExistingClient",
                0,
                0,
                0,
                checkedCount,
                expectedFiles.Count));
        }

        // Counts only the files queued for extraction from update archives.
        var issueCount = repairFilesByUpdate.Values.Sum(files => files.Count);

        if (repairFilesByUpdate.Count == 0)
        {
            // With nothing to repair, the target version is recorded even if the update step above
            // was skipped because the marker was not trusted.
            _version.Write(manifest.ClientVersion, targetUpdate);
            progress?.Report(new OperationProgress(100, "ExistingClientVerified", 0, 0, 0, expectedFiles.Count, expectedFiles.Count));
            return issueCount;
        }

        if (manifest.Updates.Count == 0)
        {
            throw new InvalidDataException(
                "The server cannot repair the installed client because no update archives are available.");
        }

        // Re-extracts the selected paths, one archive at a time.
        await RepairSelectedFilesAsync(
            manifest,
            repairFilesByUpdate,
            progress,
            pauseController,
            cancellationToken);

        // Sizes are checked again after extraction, so an archive whose entry has a different size
        // than the manifest states is reported instead of being recorded as repaired.
        foreach (var entry in repairFilesByUpdate)
        {
            foreach (var requiredPath in entry.Value)
            {
                var expected = expectedFiles[requiredPath].File;
                var path = PathGuard.ResolveInside(_gameRoot, requiredPath);
                var info = new FileInfo(path);
                if (!info.Exists || info.Length != expected.Size)
                {
                    throw new InvalidDataException("The client file could not be repaired: " + requiredPath);
                }
            }
        }

        _version.Write(manifest.ClientVersion, targetUpdate);
        progress?.Report(new OperationProgress(100, "ExistingClientVerified", 0, 0, 0, expectedFiles.Count, expectedFiles.Count));
        return issueCount;
    }

    /// <summary>
    /// Cheap checks on existence and length come first, then a full SHA-256. Convert.ToHexString
    /// yields upper case, so the case-insensitive compare also accepts lower-case manifest hashes.
    /// </summary>
    private static async Task<bool> MatchesPackageFileAsync(
        string path,
        ManifestFile expected,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != expected.Size)
        {
            return false;
        }

        await using var source = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(source, cancellationToken);
        return Convert.ToHexString(hash).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replays every archive after the recovery version over a client already at the target, then
    /// marks the chain complete. It does not change the recorded update version.
    /// </summary>
    private async Task RecoverClientsUpdatedBySelectiveRepairAsync(
        RemoteManifest manifest,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var targetUpdate = NormalizeUpdateVersion(manifest.UpdateVersion);
        // When the target is the recovery version itself, there are no later archives to replay,
        // so the chain is only marked complete.
        if (targetUpdate.Equals(SelectiveRepairRecoveryVersion, StringComparison.OrdinalIgnoreCase))
        {
            _version.MarkUpdateChainComplete(manifest.ClientVersion, targetUpdate, "");
            return;
        }

        List<ClientUpdatePackage> pending;
        try
        {
            // The vulnerable marker state is version 1.0.0.20. Replaying only
            // every later archive is sufficient, and safe for releases that
            // merely added launcher metadata or validation support.
            pending = BuildPendingUpdateChain(
                manifest.Updates,
                SelectiveRepairRecoveryVersion,
                targetUpdate);
        }
        catch (InvalidDataException)
        {
            // With no chain from the recovery version, for example when the target is older or the
            // chain has a gap, nothing is replayed or marked. The next reconciliation tries again.
            return;
        }

        await ApplyExplicitUpdateChainAsync(
            manifest,
            pending,
            progress,
            pauseController,
            cancellationToken);
        // Marked only after every replayed archive has been extracted. A failure leaves the chain
        // incomplete, so recovery runs again next time.
        _version.MarkUpdateChainComplete(manifest.ClientVersion, targetUpdate, "");
    }

    /// <summary>
    /// Applies the given archives in order, in full, like ApplyUpdatesAsync but without writing the
    /// version after each one. The "recovery-" prefix keeps these files apart from "update-" and
    /// "repair-" downloads.
    /// </summary>
    private async Task ApplyExplicitUpdateChainAsync(
        RemoteManifest manifest,
        IReadOnlyCollection<ClientUpdatePackage> updates,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var downloadDirectory = Path.Combine(_gameRoot, ".galdadex", "downloads");
        Directory.CreateDirectory(downloadDirectory);
        var totalDownloadBytes = updates.Sum(package => package.PackageSize);
        var completedDownloadBytes = 0L;
        foreach (var update in updates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packagePath = Path.Combine(
                downloadDirectory,
                "recovery-" + SanitizeVersion(update.Version) + ".zip");
            var applied = false;
            try
            {
                await _client.DownloadUpdatePackageAsync(
                    update,
                    packagePath,
                    completedDownloadBytes,
                    totalDownloadBytes,
                    progress,
                    pauseController,
                    cancellationToken);
                await VerifyArchiveAsync(packagePath, update.PackageSha256, cancellationToken);
                await ExtractArchiveAsync(
                    packagePath,
                    progress,
                    "ApplyingClientUpdates",
                    cancellationToken);
                completedDownloadBytes += update.PackageSize;
                applied = true;
            }
            finally
            {
                if (applied)
                {
                    DeleteFileBestEffort(packagePath);
                    DeleteFileBestEffort(packagePath + ".part");
                }
            }
        }

        TryDeleteEmptyDirectory(downloadDirectory);
    }

    /// <summary>
    /// Downloads each archive that holds files needing repair, in ascending manifest index, and
    /// extracts only that archive's selected paths. Because each path belongs to a single index, no
    /// repaired file is written twice.
    /// </summary>
    private async Task RepairSelectedFilesAsync(
        RemoteManifest manifest,
        IReadOnlyDictionary<int, HashSet<string>> repairFilesByUpdate,
        IProgress<OperationProgress>? progress,
        DownloadPauseController pauseController,
        CancellationToken cancellationToken)
    {
        var downloadDirectory = Path.Combine(_gameRoot, ".galdadex", "downloads");
        Directory.CreateDirectory(downloadDirectory);
        var packageIndices = repairFilesByUpdate.Keys.OrderBy(index => index).ToList();
        // The progress total covers only the archives chosen for repair, not the whole update
        // list.
        var totalDownloadBytes = packageIndices.Sum(index => manifest.Updates[index].PackageSize);
        var completedDownloadBytes = 0L;

        foreach (var packageIndex in packageIndices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var update = manifest.Updates[packageIndex];
            var packagePath = Path.Combine(downloadDirectory, "repair-" + SanitizeVersion(update.Version) + ".zip");
            var repaired = false;

            try
            {
                await _client.DownloadUpdatePackageAsync(
                    update,
                    packagePath,
                    completedDownloadBytes,
                    totalDownloadBytes,
                    progress,
                    pauseController,
                    cancellationToken);
                await VerifyArchiveAsync(packagePath, update.PackageSha256, cancellationToken);
                await ExtractSelectedEntriesAsync(
                    packagePath,
                    repairFilesByUpdate[packageIndex],
                    progress,
                    cancellationToken);
                completedDownloadBytes += update.PackageSize;
                repaired = true;
            }
            finally
            {
                if (repaired)
                {
                    DeleteFileBestEffort(packagePath);
                    DeleteFileBestEffort(packagePath + ".part");
                }
            }
        }

        TryDeleteEmptyDirectory(downloadDirectory);
    }

    private async Task ExtractSelectedEntriesAsync(
        string package,
        IReadOnlySet<string> selectedPaths,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Builds a map of the selected paths that are present in the archive.
        using var archive = ZipFile.OpenRead(package);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        // Version marker files are skipped, as in the full extraction.
        foreach (var entry in archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name) && !IsVersionMarkerEntry(entry)))
        {
            var relative = NormalizeArchivePath(entry.FullName);
            EnsureNotLauncherContent(relative);
            // Only selected paths are checked for duplicates. Every other entry, selected or not,
            // must still pass the path and launcher-content checks.
            if (selectedPaths.Contains(relative) && !entries.TryAdd(relative, entry))
            {
                throw new InvalidDataException("Duplicate client archive entry: " + relative);
            }
        }

        // Every selected path must be present in this archive, and the error lists all paths that
        // are absent.
        var missing = selectedPaths.Where(path => !entries.ContainsKey(path)).ToArray();
        if (missing.Length != 0)
        {
            throw new InvalidDataException("The repair archive does not contain: " + string.Join(", ", missing));
        }

        // Each entry counts at least one byte, so empty files still move progress forward and the
        // total is never zero.
        var total = entries.Values.Sum(entry => Math.Max(1L, entry.Length));
        var done = 0L;
        // Only selected entries are written. FileMode.Create truncates an existing file before
        // copying.
        foreach (var item in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = PathGuard.ResolveInside(_gameRoot, item.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            ClearBlockingFileAttributes(target);
            await using var source = item.Value.Open();
            await using var destination = new FileStream(
                target,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 256 * 1024,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous);
            await source.CopyToAsync(destination, 256 * 1024, cancellationToken);
            done += Math.Max(1L, item.Value.Length);
            progress?.Report(new OperationProgress(done * 100.0 / Math.Max(1L, total), "ApplyingClientUpdates", done, total, 0, 0, 0));
        }
    }

    /// <summary>
    /// Extracts every file entry of a package over the root. All entries are validated first, so
    /// one unsafe, duplicate or launcher-owned path aborts the extraction before any file is
    /// written.
    /// </summary>
    private async Task ExtractArchiveAsync(
        string package,
        IProgress<OperationProgress>? progress,
        string progressMessage,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(package);
        // Entries with an empty Name are directory entries and are skipped, because folders are
        // created from each file's path.
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name) && !IsVersionMarkerEntry(entry))
            .ToList();
        if (entries.Count == 0)
        {
            throw new InvalidDataException("The client archive is empty.");
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var safeEntries = new List<(ZipArchiveEntry Entry, string RelativePath)>();
        foreach (var entry in entries)
        {
            var relative = NormalizeArchivePath(entry.FullName);
            // Duplicates are compared ignoring case, since "a.txt" and "A.TXT" would overwrite
            // each other on a case-insensitive file system.
            if (!seen.Add(relative))
            {
                throw new InvalidDataException("Duplicate client archive entry: " + relative);
            }

            EnsureNotLauncherContent(relative);
            safeEntries.Add((entry, relative));
        }

        var total = safeEntries.Sum(tuple => Math.Max(1L, tuple.Entry.Length));
        var done = 0L;
        foreach (var (entry, relative) in safeEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = PathGuard.ResolveInside(_gameRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            ClearBlockingFileAttributes(target);
            await using var source = entry.Open();
            await using var destination = new FileStream(
                target,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 256 * 1024,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous);
            await source.CopyToAsync(destination, 256 * 1024, cancellationToken);
            done += Math.Max(1L, entry.Length);
            progress?.Report(new OperationProgress(done * 100.0 / Math.Max(1L, total), progressMessage, done, total, 0, 0, 0));
        }
    }

    /// <summary>
    /// Recognizes the two version-record entries in either slash style. Filtering them out lets
    /// archives that carry them still be accepted, because EnsureNotLauncherContent rejects every
    /// other .galdadex path.
    /// </summary>
    private static bool IsVersionMarkerEntry(ZipArchiveEntry entry)
        => entry.FullName.Replace('\\', '/').Equals(".galdadex/client.version.json", StringComparison.OrdinalIgnoreCase)
           || entry.FullName.Replace('\\', '/').Equals(".galdadex/completed-update-chain.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Indexes packages by their normalized FromVersion and follows Version links from the current
    /// version to the target. With packages 0→3 and 3→5, current "0" and target "5", it returns
    /// [0→3, 3→5]. It returns an empty list when the current version equals the target.
    /// </summary>
    private static List<ClientUpdatePackage> BuildPendingUpdateChain(
        IReadOnlyCollection<ClientUpdatePackage> updates,
        string currentVersion,
        string targetVersion)
    {
        // Single throws InvalidOperationException if two packages start from the same version,
        // which this method does not catch.
        var sourceMap = updates.GroupBy(update => NormalizeUpdateVersion(update.FromVersion), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        var chain = new List<ClientUpdatePackage>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cursor = currentVersion;
        while (!cursor.Equals(targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            // The visited set stops loops such as 3→4, 4→3. A chain that steps past the target
            // also ends here, at its first missing link.
            if (!visited.Add(cursor) || !sourceMap.TryGetValue(cursor, out var next))
            {
                throw new InvalidDataException(
                    $"The server does not provide a complete update chain from {currentVersion} to {targetVersion}.");
            }

            chain.Add(next);
            cursor = NormalizeUpdateVersion(next.Version);
        }

        return chain;
    }

    private static async Task VerifyArchiveAsync(string path, string expectedSha256, CancellationToken cancellationToken)
    {
        // The digest is compared ignoring case against the manifest's expected hash.
        var actual = await IntegrityService.ComputeSha256Async(path, cancellationToken);
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Downloaded archive checksum does not match: " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Converts an entry name to a forward-slash relative path and rejects unsafe shapes.
    /// "\Data\a.pak" becomes "Data/a.pak", while "a//b", "../x", "C:x" and "dir./f" are rejected.
    /// Trailing spaces and dots are refused because Windows drops them, which could map two names
    /// to one file.
    /// </summary>
    private static string NormalizeArchivePath(string entryName)
    {
        var relative = entryName.Replace('\\', '/').TrimStart('/');
        if (relative.Length == 0
            || relative.Contains(':')
            || relative.Split('/').Any(part => part.Length == 0
                                              || part == "."
                                              || part == ".."
                                              || part.EndsWith(' ')
                                              || part.EndsWith('.')))
        {
            throw new InvalidDataException("Unsafe client archive entry: " + relative);
        }

        return relative;
    }

    /// <summary>
    /// Rejects any path inside .galdadex, the uninstaller, the launcher settings file and the
    /// Russian localization file, so that client archives cannot overwrite the launcher's own
    /// files.
    /// </summary>
    private static void EnsureNotLauncherContent(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        // Any top-level entry starting with "GaldaDex" is refused, file or folder, for example
        // "GaldaDex.exe" or "GaldaDexData/x".
        var firstSegment = normalized.Split('/', 2)[0];
        if (normalized.Equals(".galdadex", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(".galdadex/", StringComparison.OrdinalIgnoreCase)
            || firstSegment.StartsWith("GaldaDex", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Config/launcher.settings.json", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Localization/ru.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The archive attempts to modify a launcher file: " + relativePath);
        }
    }

    /// <summary>
    /// Null or blank becomes "0" and other values are trimmed, so " 7 " and "7" compare equal.
    /// </summary>
    private static string NormalizeUpdateVersion(string? value)
        => string.IsNullOrWhiteSpace(value) ? "0" : value.Trim();

    /// <summary>
    /// Clears only the read-only, hidden and system flags, and keeps the other attributes.
    /// </summary>
    private static void ClearBlockingFileAttributes(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
        {
            File.SetAttributes(path, attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
        }
    }

    /// <summary>
    /// Swallows only I/O and access errors, so a locked file is left behind without failing a
    /// finished operation. Any other exception still propagates.
    /// </summary>
    private static void DeleteFileBestEffort(string path)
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
            // A retained directory is operationally harmless.
        }
    }

    /// <summary>
    /// Letters, digits, '-' and '.' are kept and every other character becomes '_', so "2.0 beta/1"
    /// gives "2.0_beta_1".
    /// </summary>
    private static string SanitizeVersion(string version)
        => new string(version.Select(character => char.IsLetterOrDigit(character) || character == '-' || character == '.' ? character : '_').ToArray());
}
