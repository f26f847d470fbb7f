using Microsoft.Extensions.Logging;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

public sealed partial class FolderBackupEngine
{
    /// <summary>A file written this recently may have been written again within one tick of its write time.</summary>
    private static readonly TimeSpan WriteTimeResolution = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Walks the folder and brings the service up to date: new and changed files are hashed and reported (the
    /// bytes the service lacks are sent), files gone are reported deleted; an excluded file is skipped, not gone.
    /// A paused folder waits for the person's confirmation, full scan or not. A scan that would delete a large
    /// share of the folder pauses it instead, unless confirmed. A folder that is not there is an error, never deletions.
    /// With <paramref name="recentlyChanged"/> (changes seen just now), files written within the time
    /// stamps' resolution are hashed even when their size and write time look the same.
    /// </summary>
    private async Task<FolderScanReport> ScanCoreAsync(string root, string? label, bool confirmMassChange, bool forceFull,
        bool recentlyChanged, CancellationToken ct)
    {
        // A missing root throws before any state is read, so an unplugged disk never reads as
        // every file deleted.
        if (!Directory.Exists(root)) throw new IOException($"{root} isn't there; is its disk connected?");
        var source = _state.GetFolderSource(root);
        // A paused source returns a Paused report without walking, unless the person confirms.
        if (source.PausedReason is not null && !confirmMassChange) return new FolderScanReport(root, 0, 0, 0, 0, 0, 0, 0, 0, true, null);

        var sourceId = source.SourceId ?? (await _api.RegisterSourceAsync(
            new RegisterSourceRequest(root, label ?? Path.GetFileName(root)), ct)).Id;
        if (source.SourceId is null) _state.SaveFolderSource(root, sourceId, paused: false);

        var known = _state.FolderFiles(root);
        var seen = new HashSet<string>(PathUtil.Comparer);
        var changed = new List<(string Rel, FileInfo? Stale)>();
        long bytes = 0;
        var now = DateTime.UtcNow;
        foreach (var path in Directory.EnumerateFiles(root, "*", new EnumerationOptions
                 { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
            if (IsExcluded(rel)) continue;
            var info = new FileInfo(path);
            if (!info.Exists) continue;   // gone since the listing: not seen
            seen.Add(rel);
            bytes += info.Length;
            // With recentlyChanged, a file written less than 2 s before the scan began is hashed
            // even when its size and write time match the stored ones.
            var stale = known.GetValueOrDefault(rel) is not { } k || k.Size != info.Length || k.MTime != info.LastWriteTimeUtc.Ticks
                || (recentlyChanged && now - info.LastWriteTimeUtc < WriteTimeResolution);
            // a file the service doesn't have yet is reported again; its hash is kept until the file changes
            if (stale || !known[rel].Done) changed.Add((rel, stale ? info : null));
        }
        // Known paths that are now excluded are left out of gone, so adding an exclusion deletes
        // nothing.
        var gone = known.Keys.Where(rel => !seen.Contains(rel) && !IsExcluded(rel)).ToList();

        int added = 0, modified = 0, uploaded = 0, recorded = 0;
        long uploadedBytes = 0;
        foreach (var batch in changed.Chunk(Math.Max(1, _opt.ReportBatchSize)))
        {
            var reports = new List<(FileReport Report, FileInfo Info, bool Hashed)>();
            foreach (var (rel, stale) in batch)
            {
                var info = stale ?? new FileInfo(Path.Combine(root, rel));
                try
                {
                    var sha = stale is null ? known[rel].Sha256 : await FileUploader.HashFileAsync(info.FullName, ct);
                    // Same hash, already done: only size and write time are saved, and nothing is
                    // reported.
                    if (known.GetValueOrDefault(rel) is { } k && k.Sha256 == sha && k.Done)
                    {
                        _state.SaveFolderFile(root, k with { Size = info.Length, MTime = info.LastWriteTimeUtc.Ticks });
                        continue;   // touched, not changed
                    }
                    reports.Add((new FileReport(rel, info.Length, info.LastWriteTimeUtc, sha), info, stale is not null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The file is neither reported nor saved, so the next scan tries it again.
                    _log.LogWarning("Skipped {File}: {Error}", info.FullName, ex.Message);
                }
            }
            if (reports.Count == 0) continue;
            var results = (await _api.ReportFilesAsync(sourceId, reports.Select(r => r.Report).ToList(), ct))
                .ToDictionary(r => r.RelPath, r => r.Status, PathUtil.Comparer);
            foreach (var (report, info, hashed) in reports)
            {
                if (!known.ContainsKey(report.RelPath)) added++;
                else if (hashed) modified++;
                // A path missing from the reply counts as Wait: it is saved not done and reported
                // again next scan.
                var status = results.GetValueOrDefault(report.RelPath, FileReportStatus.Wait);
                var done = Accepted(new FileReportResult(report.RelPath, status));
                if (done) recorded++;
                else if (status == FileReportStatus.Upload && _uploader.Quota?.Paused != true)
                {
                    try
                    {
                        var upload = await _api.StartObjectUploadAsync(new StartObjectUploadRequest(report.Sha256, report.Size), ct);
                        _uploader.Quota?.Accepted();
                        uploadedBytes += await _uploader.SendChunksAsync(upload, info.FullName, ct);
                        (done, uploaded) = (true, uploaded + 1);
                    }
                    catch (QuotaExceededException qe) { _uploader.Quota?.Exceeded(qe); }
                    catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
                    {
                        _log.LogWarning("Upload of {File} failed: {Error}", info.FullName, ex.Message);
                    }
                }
                // Saved even when not done, so the hash is kept for the next report.
                _state.SaveFolderFile(root, new AgentStateStore.FolderFile(report.RelPath, report.Size, info.LastWriteTimeUtc.Ticks,
                    report.Sha256, done));
            }
        }

        // Many files gone at once is more often a disk, a sync tool or a mistake than a decision: it waits for the person.
        var paused = gone.Count > 0 && !confirmMassChange && gone.Count >= _opt.MassChangeMinFiles
            && gone.Count >= _opt.MassChangeFraction * known.Count;
        if (paused)
        {
            var reason = $"{gone.Count:N0} of its {known.Count:N0} files are gone.";
            _state.SaveFolderSource(root, sourceId, paused: true, reason);
            _log.LogWarning("{Root}: paused: {Reason}", root, reason);
            return Report(paused: true);
        }
        if (gone.Count > 0)
        {
            // Deletions go out only after every changed file is reported. The server can pause the
            // source too, in which case local rows stay.
            var result = await _api.ReportDeletionsAsync(sourceId, new DeletionsRequest(gone, confirmMassChange), ct);
            if (result.Paused)
            {
                _state.SaveFolderSource(root, sourceId, paused: true, result.Reason);
                return Report(paused: true);
            }
            // Rows are removed only after the server accepts the deletions.
            foreach (var rel in gone) _state.RemoveFolderFile(root, rel);
        }
        await _api.ScanCompleteAsync(sourceId, new ScanCompleteRequest(seen.Count, bytes), ct);
        _state.SaveFolderSource(root, sourceId, paused: false, scannedAt: DateTimeOffset.UtcNow);
        var scanned = Report(paused: false);
        _log.LogInformation("{Report}", scanned);
        return scanned;

        // Deleted is reported as 0 when the scan paused, since nothing was removed.
        FolderScanReport Report(bool paused) => new(root, seen.Count, bytes, added, modified, paused ? 0 : gone.Count,
            uploaded, uploadedBytes, recorded, paused, null);
    }
}
