/*
 * Deletes crash reports under .crash-reports/reports in two phases that survive restarts. The
 * first run records each report file's size and write time in a marker file, and later runs work
 * from that list, so reports written after the snapshot are kept. Work happens only while the
 * shared launch-gate mutex is held and none of the listed game or crash-handler processes is
 * running. Every path is checked for symbolic links and junctions before it is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaDex.Services;

/// <summary>Removes locally accumulated crash reports.</summary>
public static class CrashReportCleanup
{
    public const string Marker = ".galdadex/crash-reports-cleanup-v1.json";

    /// <summary>
    /// Starts the cleanup on the thread pool and discards the task. Every exception is swallowed,
    /// including the refusal for a folder that is not a client.
    /// </summary>
    public static void TryRun(string root)
    {
        _ = Task.Run(() => { try { Run(root, Busy); } catch { } });
    }

    public static bool Busy()
    {
        // A name counts as busy if any process with that name exists. Each Process object is
        // disposed once it has been counted.
        foreach (var name in new[] { "Nksp", "Nksp.Win81", "Last Chaos", "LCLansavo",
            "LCLansavo.Win81", "CrashReportUploader", "crashpad_handler" })
        {
            var processes = Process.GetProcessesByName(name);
            var found = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (found) return true;
        }
        return false;
    }

    internal static void NoLinks(string path)
    {
        // Walks from the path up to the drive root and throws if any existing entry along the way
        // is a reparse point. Entries that do not exist yet are passed over.
        for (var cur = new DirectoryInfo(path); cur != null; cur = cur.Parent)
        {
            if ((Directory.Exists(cur.FullName) || File.Exists(cur.FullName)) &&
                (File.GetAttributes(cur.FullName) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Maintenance refuses symbolic links and junctions.");
            }
        }
    }

    public static Result Run(string gameRoot, Func<bool> busy)
    {
        // Trimming the trailing separator makes D:\Games\Client\ compare as D:\Games\Client. A
        // drive root such as C:\ stays equal to its path root and is refused.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        if (root == Path.GetPathRoot(root) || !File.Exists(Path.Combine(root, "Bin", "Nksp.exe")) ||
            !Directory.Exists(Path.Combine(root, "Local")))
        {
            throw new IOException("Not a game client.");
        }

        NoLinks(root);
        var markerPath = PathGuard.ResolveInside(root, Marker);

        void Save(object value)
        {
            NoLinks(markerPath);
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            // The marker is written to a unique temporary file, flushed to disk and then moved
            // over the marker. Readers therefore see either the old marker or the new one. The
            // link check is repeated right before the move.
            var temp = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    JsonSerializer.Serialize(stream, value);
                    stream.Flush(true);
                }
                NoLinks(markerPath);
                File.Move(temp, markerPath, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        NoLinks(markerPath);
        using var mutex = new Mutex(false, @"Local\Veldanor.Lansavo.GameLaunchGate");
        bool acquired;
        // WaitOne(0) never blocks, and an abandoned mutex still counts as acquired. When the mutex
        // is held elsewhere or the game is running, the result is one skipped item with nothing
        // removed.
        try { acquired = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired) return new(0, 0, 1, false);

        try
        {
            if (busy()) return new(0, 0, 1, false);
            var reports = PathGuard.ResolveInside(root, ".crash-reports/reports");
            NoLinks(reports);
            int removed = 0, skipped = 0;
            long freed = 0;
            PendingFile[]? pending = null;
            if (File.Exists(markerPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(markerPath));
                if (document.RootElement.GetProperty("version").GetInt32() != 1)
                    throw new IOException("Unknown crash cleanup marker; preserving reports.");
                // A marker without pendingFiles is the completed form, so the run reports
                // AlreadyCompleted and deletes nothing.
                if (!document.RootElement.TryGetProperty("pendingFiles", out var stored)) return new(0, 0, 0, true);
                pending = JsonSerializer.Deserialize<PendingFile[]>(stored.GetRawText()) ??
                    throw new IOException("Invalid report cleanup snapshot.");
            }
            if (pending == null)
            {
                var files = new List<PendingFile>();
                void Scan(string dir)
                {
                    NoLinks(dir);
                    foreach (var path in Directory.EnumerateFileSystemEntries(dir))
                    {
                        var attributes = File.GetAttributes(path);
                        if ((attributes & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                        if ((attributes & FileAttributes.Directory) != 0) Scan(path);
                        else
                        {
                            var info = new FileInfo(path);
                            files.Add(new(Path.GetRelativePath(reports, path), info.Length, info.LastWriteTimeUtc.Ticks));
                        }
                    }
                }
                if (Directory.Exists(reports)) Scan(reports);
                pending = files.ToArray();
                Save(new { version = 1, snapshotUtc = DateTime.UtcNow, pendingFiles = pending, futureDumpsPreserved = true });
            }
            var remaining = new List<PendingFile>();
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in pending)
            {
                var path = PathGuard.ResolveInside(reports, entry.Relative);
                if (busy()) { remaining.Add(entry); skipped++; continue; }
                try
                {
                    NoLinks(path);
                    var info = new FileInfo(path);
                    if (!info.Exists) continue;
                    // A file missing since the snapshot is dropped silently. A file whose size or
                    // write time changed is skipped and not added to remaining, so it is never
                    // retried.
                    if (info.Length != entry.Length || info.LastWriteTimeUtc.Ticks != entry.WriteTicks) { skipped++; continue; }
                    File.Delete(path);
                    freed += entry.Length; removed++;
                    for (var parent = Directory.GetParent(path);
                        parent != null && !parent.FullName.Equals(reports, StringComparison.OrdinalIgnoreCase);
                        parent = parent.Parent)
                    {
                        directories.Add(parent.FullName);
                    }
                }
                catch (IOException) { skipped++; remaining.Add(entry); }
                catch (UnauthorizedAccessException) { skipped++; remaining.Add(entry); }
            }
            // Sorting by descending path length handles deeper folders before their parents. A
            // parent left empty by removing its child folder is therefore deleted too.
            foreach (var directory in directories.OrderByDescending(path => path.Length))
            {
                try
                {
                    NoLinks(directory);
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                        Directory.Delete(directory, false);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // If files are left, the marker keeps only those for the next run; otherwise the
            // marker switches to the completed form.
            if (remaining.Count > 0)
            {
                Save(new { version = 1, pendingFiles = remaining, futureDumpsPreserved = true });
            }
            else
            {
                Save(new { version = 1, completedUtc = DateTime.UtcNow, filesRemoved = removed, bytesFreed = freed, futureDumpsPreserved = true });
            }
            return new(removed, freed, skipped, false);
        }
        finally { mutex.ReleaseMutex(); }
    }

    private sealed record PendingFile(string Relative, long Length, long WriteTicks);

    public sealed record Result(int Removed, long BytesFreed, int Skipped, bool AlreadyCompleted);
}
