using com.dalderix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Brings the backed-up folders, as they are now, and the latest backup of each catalog back onto this
/// computer: to where they were, or below a chosen folder. A file already there with the same content is
/// skipped, so a stopped restore can run again; a different file is never replaced but listed.
/// </summary>
public sealed class FullRestore(DaldeRixApiClient api, ILogger<FullRestore>? log = null)
{
    private readonly ILogger _log = log ?? NullLogger<FullRestore>.Instance;

    /// <summary>
    /// Where an original path goes: itself, or placed under <paramref name="below"/>. A path from Windows keeps its
    /// drive as a folder ("D:\Photos" → below/D/Photos), so two drives never meet.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="below"/> is not a whole folder path.</exception>
    public static string TargetFor(string originalPath, string? below)
    {
        if (below is null) return originalPath;
        if (!Path.IsPathFullyQualified(below))
            throw new ArgumentException($"“{below}” isn't a whole folder path. Type one that starts at the disk, such as /Volumes/Photos/Restore.");
        // Splits on both separators so a Windows path also maps on a Mac. Trimming ':' turns a
        // drive into a folder: "D:\Photos" becomes ["D", "Photos"], and "/Users/a" becomes
        // ["Users", "a"].
        var parts = originalPath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.TrimEnd(':')).ToArray();
        // A part that was only ':' trims to "". Rejecting ".." keeps the result below the chosen
        // folder.
        if (parts.Length == 0 || parts.Any(p => p is "" or "." or ".."))
            throw new ArgumentException($"“{originalPath}” can't be placed below another folder.");
        // Gives one absolute path with separators normalized for this machine.
        return Path.GetFullPath(Path.Combine([below, .. parts]));
    }

    public async Task<FullRestoreReport> RunAsync(RestorePlan plan, string? below, IProgress<RestoreProgress> progress,
        CancellationToken ct)
    {
        // Everything is listed before anything downloads, so the totals are known from the first
        // report.
        var files = new List<(Guid Source, FileAtTime File, string Root)>();
        foreach (var folder in plan.Folders)
        {
            progress.Report(new RestoreProgress("Listing", 0, 0, 0, 0, 0, 0, 0, folder.LocalRoot));
            // An ArgumentException from TargetFor isn't caught here, so a bad folder ends the
            // whole run.
            var root = TargetFor(folder.LocalRoot, below);
            files.AddRange((await api.TreeAsync(folder.Id, null, null, ct)).Select(f => (folder.Id, f, root)));
        }
        // Catalogs count as one file each. A catalog with no known backup size adds 0 bytes.
        var (filesTotal, bytesTotal) = (files.Count + plan.Catalogs.Count, files.Sum(f => f.File.Size) + plan.Catalogs.Sum(c => c.LatestBackupSize ?? 0));
        int done = 0, restored = 0, alreadyThere = 0;
        long bytesDone = 0, bytes = 0;
        List<string> conflicts = [], failed = [], catalogs = [];
        void Report(string phase, string? current) => progress.Report(new RestoreProgress(phase, done, filesTotal, bytesDone, bytesTotal,
            alreadyThere, conflicts.Count, failed.Count, current));

        foreach (var (source, file, root) in files)
        {
            var path = Path.Combine(root, file.RelPath);
            Report("Folders", path);
            try
            {
                // a path from the backup is not trusted to stay below its folder
                var target = FolderRestore.SafeDestination(root, file.RelPath);
                // An existing file is never overwritten. It is either counted as already there or
                // listed as a conflict.
                if (File.Exists(target))
                {
                    if (await SameAsync(target, file.Size, file.Sha256, ct)) alreadyThere++;
                    else conflicts.Add(target);
                }
                else
                {
                    // bytes counts only what was written. bytesDone below also counts skipped and
                    // failed files, so progress reaches bytesTotal.
                    await FolderRestore.DownloadVerifiedAsync(api, source, file, target, null, ct);
                    (restored, bytes) = (restored + 1, bytes + file.Size);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only these failures are recorded and skipped. Cancellation and any other
                // exception end the run.
                _log.LogWarning("Restoring {File} failed: {Error}", path, ex.Message);
                failed.Add($"{path}: {ex.Message}");
            }
            (done, bytesDone) = (done + 1, bytesDone + file.Size);
        }

        foreach (var catalog in plan.Catalogs)
        {
            // Outside the try, so an unplaceable catalog path stops the run rather than being
            // listed as failed.
            var target = TargetFor(catalog.CatalogPath, below);
            Report("Catalogs", target);
            try
            {
                // The newest backup by creation time. An empty list gives null.
                var latest = (await api.ListCatalogBackupsAsync(catalog.Id, ct)).MaxBy(b => b.CreatedAt);
                // A catalog without any backup is listed as failed, but still advances done.
                if (latest is null) failed.Add($"{catalog.DisplayName}: no backup yet");
                else if (File.Exists(target))
                {
                    if (await SameAsync(target, latest.Size, latest.Sha256, ct)) alreadyThere++;
                    else conflicts.Add(target);
                }
                else
                {
                    // The catalog's folder is made first, as its parent may not exist below the
                    // chosen folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await CatalogBackupUploader.RestoreAsync(api, catalog.Id, latest.Id, target, ct);
                    catalogs.Add(target);
                    bytes += latest.Size;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                _log.LogWarning("Restoring catalog {Catalog} failed: {Error}", target, ex.Message);
                failed.Add($"{target}: {ex.Message}");
            }
            (done, bytesDone) = (done + 1, bytesDone + (catalog.LatestBackupSize ?? 0));
        }
        // Sent once at the end with a null current item.
        Report("Done", null);
        return new FullRestoreReport(restored, alreadyThere, bytes, conflicts, failed, catalogs);
    }

    /// <summary>The file already there is the one backed up.</summary>
    private static async Task<bool> SameAsync(string path, long size, string sha256, CancellationToken ct) =>
        new FileInfo(path).Length == size && await FileUploader.HashFileAsync(path, ct) == sha256;
}
