using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Microsoft.Extensions.Logging.Abstractions;
using com.dalderix.Catalog;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Gets files into the vault: original uploads (chunked, resumable) and renditions (small, one
/// request each). Resumption follows what the server reports as received.
/// </summary>
public sealed class FileUploader(AgentStateStore state, DaldeRixApiClient api, ILogger? log = null)
{
    private readonly ILogger _log = log ?? NullLogger.Instance;

    /// <summary>Smallest Lightroom preview edge worth using; smaller previews would need upsampling,
    /// so the original is decoded locally instead.</summary>
    public const int MinCacheEdge = 1024;

    /// <summary>8 MiB chunks: big enough to amortize HTTP overhead, small enough that a failed
    /// chunk costs little.</summary>
    public int ChunkSize { get; init; } = 8 * 1024 * 1024;

    /// <summary>
    /// Shared uploader bandwidth cap (bytes per second of entity data), applied to every chunk and
    /// direct S3 part we stream. Null means unlimited. One instance shared across the agent's
    /// sequential upload calls so the limit is global, not per file.
    /// </summary>
    public BandwidthLimiter? Limiter { get; init; }

    /// <summary>
    /// Optional storage-quota bookkeeping (shared across calls like <see cref="Limiter"/>). Records
    /// each accepted upload; skips queueing once the user has paused after a quota rejection.
    /// </summary>
    public UploadQuota? Quota { get; init; }

    /// <summary>HTTP client for direct S3 part PUTs (no API auth). Tests supply one with retries
    /// disabled so a simulated 503 fails fast.</summary>
    public HttpClient? S3 { get; init; }

    /// <summary>Manifest rounds stop after this long; the next scan continues where it stopped.</summary>
    public TimeSpan ManifestBudget { get; init; } = TimeSpan.FromMinutes(10);

    public int HashParallelism { get; init; } = 4;

    public int ManifestBatch { get; init; } = 500;

    /// <summary>
    /// One upload pass for a catalog: check presence per file, upload missing originals and stale
    /// renditions. <paramref name="maxFiles"/> bounds the number of candidates examined.
    /// </summary>
    public async Task<FileSyncReport> UploadPendingAsync(string catalogPath, Guid catalogId,
        bool originals, bool renditions, int maxFiles, CancellationToken ct,
        PreviewCache? previews = null)
    {
        // Nothing is sent, not even the manifest, while uploads are paused for quota.
        if (Quota?.Paused == true) return new FileSyncReport(0, 0, 0, 0, 0, 0);

        // Manifest first. A worker that predates /files/manifest drops back to per-file probing below.
        bool manifestOk = false;
        Dictionary<ManifestStatus, int>? manifestCounts = null;
        if (originals)
        {
            manifestCounts = await SendManifestRoundsAsync(catalogPath, catalogId, ct);
            // An empty dictionary still counts as a manifest answer. Only null, from a 404,
            // switches to per-file probing.
            manifestOk = manifestCounts != null;
            if (manifestCounts is { Count: > 0 })
                _log.LogInformation("Manifest for {Catalog}: {Counts}", catalogPath,
                    string.Join(", ", manifestCounts.Select(kv => $"{kv.Key}={kv.Value}")));
        }

        int uploaded = 0, cached = 0, failed = 0, skipped = 0;
        long bytesUploaded = 0, bytesCached = 0;

        using var files = state.PendingFiles(catalogPath, originals, renditions, maxFiles,
            manifestAware: manifestOk).GetEnumerator();
        while (files.MoveNext())
        {
            var w = files.Current;
            ct.ThrowIfCancellationRequested();
            if (Quota?.Paused == true) break;

            var info = new FileInfo(w.LocalPath);
            if (!info.Exists || info.Length != w.Size)
            {
                state.UpdateFile(catalogPath, w.Uuid, error: info.Exists ? "file changed since last scan" : "file missing");
                skipped++; continue;
            }

            try
            {
                if (originals && !w.OriginalDone)
                {
                    // With a manifest answer on hand, only files it asked for (status Upload for
                    // the same hash) are sent; the rest wait for a later verdict.
                    var wantOriginal = !manifestOk || (w.Sha256 != null && w.ManifestSha == w.Sha256 &&
                        w.ManifestStatus == "Upload");
                    if (wantOriginal)
                    {
                        bytesUploaded += await UploadOriginalAsync(catalogPath, catalogId, w, ct);
                        uploaded++;
                    }
                }

                // Renditions ride along regardless of `originals`: generation (LR's cache or local
                // decode) never needs us to own the file bytes, so an Upload-only run can still mint
                // them instead of sitting idle.
                if (renditions && w.NeedsRendition)
                {
                    // Decode/encode off the calling thread.
                    var (jpeg, source, touch) = await Task.Run(() => BestLocalRendition(w, previews), ct);
                    if (jpeg == null)
                    {
                        // Genuinely ungeneratable (undecodable, or the original is gone): park it.
                        state.RecordRendition(catalogPath, w.Uuid, null, null, w.TouchTime);
                        skipped++;
                        continue;
                    }
                    if (!RenditionRules.IsBetter(source, touch, w.RenditionSource, w.RenditionEditTime))
                    {
                        // Not an upgrade over what is already stored: park it at this edit time
                        // instead of re-uploading.
                        state.RecordRendition(catalogPath, w.Uuid, null, null, w.TouchTime);
                        skipped++;
                        continue;
                    }
                    var accepted = await api.PutRenditionAsync(catalogId, w.Uuid, jpeg, source, touch,
                        RenditionMaker.LongEdge.ToString(), ct);
                    // Runs whenever the PUT returns without throwing, whether the worker accepted
                    // the rendition or declined it.
                    Quota?.Accepted();
                    state.RecordRendition(catalogPath, w.Uuid, accepted ? source : null, accepted ? touch : null, w.TouchTime);
                    if (accepted) { bytesCached += jpeg.Length; cached++; }
                    else skipped++; // worker declined; retried later
                    continue;
                }
            }
            catch (QuotaExceededException qe)
            {
                _log.LogWarning("Storage full ({Used} of {Quota} bytes): uploads paused", qe.UsedBytes, qe.QuotaBytes);
                Quota?.Exceeded(qe);
                break; // stop queueing; the rest of the pending set waits for the user to clear space
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Upload of {Uuid} failed", w.Uuid);
                state.UpdateFile(catalogPath, w.Uuid, error: ex.Message);
                failed++;
            }
        }

        return new FileSyncReport(uploaded, cached, failed, skipped, bytesUploaded, bytesCached)
        {
            Manifest = manifestCounts ?? new()
        };
    }

    private static (byte[]? Jpeg, RenditionSource Source, double Touch) BestLocalRendition(
        AgentStateStore.FileWork w, PreviewCache? previews)
    {
        // Lightroom's own cache first: a preview at or above the tile size is plain resizing of
        // data LR already decoded; smaller ones fall through to the local decode.
        if (previews?.BestPreview(w.ImageId) is { } hit && (hit.LongEdge == 0 || hit.LongEdge >= MinCacheEdge))
        {
            try
            {
                var jpeg = RenditionMaker.FromLrPreview(hit.File, w.Orientation);
                if (jpeg != null) return (jpeg, RenditionSource.PreviewCache, w.TouchTime);
            }
            catch (IOException) { } // evicted between lookup and read: decode locally
        }
        // A local decode is stored with edit time 0.
        return (RenditionMaker.Make(w.LocalPath, w.FileFormat, w.Orientation), RenditionSource.Original, 0.0);
    }

    /// <summary>One plugin-prepared rendition PUT, with the same bookkeeping as a local one.</summary>
    public async Task<bool> UploadPluginRenditionAsync(string catalogPath, Guid catalogId, string uuid,
        double editTime, byte[] jpeg, CancellationToken ct)
    {
        var accepted = await api.PutRenditionAsync(catalogId, uuid, jpeg,
            RenditionSource.PluginExport, editTime, RenditionMaker.LongEdge.ToString(), ct);
        Quota?.Accepted();
        state.RecordRendition(catalogPath, uuid, accepted ? RenditionSource.PluginExport : null, accepted ? editTime : null, editTime);
        return accepted;
    }

    private async Task<long> UploadOriginalAsync(string catalogPath, Guid catalogId, AgentStateStore.FileWork w, CancellationToken ct)
    {
        var hash = w.Sha256;
        if (hash == null)
        {
            await using var fs = PathUtil.OpenShared(w.LocalPath, 64 * 1024, FileOptions.None);
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
            state.UpdateFile(catalogPath, w.Uuid, sha256: hash);
        }

        UploadStatus status;
        if (w.UploadId is Guid resume)
            status = await api.GetUploadAsync(resume, ct);
        else
            status = null!; // start below

        // A new upload starts when there is no stored id, or when the server calls the stored one
        // complete at a size other than the local file's. A complete upload of the right size is
        // kept, and SendChunksAsync sends nothing for it.
        if (status == null || (status.Complete && w.UploadId != null && status.Received != w.Size))
        {
            status = await api.StartUploadAsync(catalogId, new StartUploadRequest(
                w.Uuid, Path.GetFileName(w.LocalPath), w.Size!.Value, hash), ct);
            Quota?.Accepted();
            state.UpdateFile(catalogPath, w.Uuid, uploadId: status.UploadId);
        }

        var sent = await SendChunksAsync(status, w.LocalPath, ct);
        // Reached only after every chunk is sent. On a throw, the stored upload id stays, so the
        // next pass resumes from what the server received.
        state.UpdateFile(catalogPath, w.Uuid, true, null, null, null, true);
        return sent;
    }

    /// <summary>Send any missing chunks of an existing upload stream (also used by plugin-driven
    /// uploads, which start the stream from Lua and then need the bytes moved across the marshal).</summary>
    public async Task<long> SendChunksAsync(UploadStatus status, string filePath, CancellationToken ct)
    {
        // A presigned S3 upload has no chunked API: stream it directly in parts.
        if (status.Direct != null && !status.Complete)
        {
            var direct = new DirectUploader(api, S3 ?? DirectUploader.SharedS3, Limiter, _log);
            return await direct.SendAsync(status, filePath, ct);
        }

        long sent = 0;
        var buffer = new byte[ChunkSize];
        await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
        while (!status.Complete)
        {
            // Each chunk starts at the offset the server reports, so a chunk the server took only
            // in part is sent again from where it stopped.
            fs.Seek(status.Received, SeekOrigin.Begin);
            // Example: Length 20 MiB, Received 16 MiB, ChunkSize 8 MiB gives want = 4 MiB.
            int want = (int)Math.Min(buffer.Length, status.Length - status.Received);
            int n = await fs.ReadAtLeastAsync(buffer.AsMemory(0, want), want, throwOnEndOfStream: false, ct);
            // The file got shorter after the upload was started with its size.
            if (n < want) throw new IOException("File is shorter than expected");

            var beforeChunk = status.Received;
            if (Limiter is not null) await Limiter.WaitAsync(n, ct);
            status = await api.PutChunkAsync(status.UploadId, status.Received, buffer.AsMemory(0, n), ct);
            // Counts only the bytes the server moved forward by. A resend of bytes it already had
            // adds 0, and Math.Max keeps a backward jump from subtracting.
            sent += Math.Max(0, status.Received - beforeChunk);
            // With Length 0, want is 0 and one empty PUT goes out. The break ends the loop even if
            // the reply is not marked complete.
            if (status.Length == 0) break; // empty original: nothing to send
        }
        return sent;
    }

    /// <summary>SHA-256 without loading the file.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024,
            FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Probe → hash → send rounds until the work runs out or the budget passes. Rounds stop once a
    /// round holds an already-known hash (the new ones ran out there); an all-new round keeps going.
    /// Returns per-status counts, or null when the worker predates /files/manifest.
    /// </summary>
    public async Task<Dictionary<ManifestStatus, int>?> SendManifestRoundsAsync(
        string catalogPath, Guid catalogId, CancellationToken ct)
    {
        var total = new Dictionary<ManifestStatus, int>();
        var started = Stopwatch.StartNew();
        for (int round = 0; ; round++)
        {
            // Re-queried each round so the results recorded above take effect.
            var roundFiles = state.PendingManifest(catalogPath, ManifestBatch);
            if (roundFiles.Count == 0) break;
            bool anyNew = roundFiles.Any(h => h.Sha256 == null || h.ManifestSha != h.Sha256);
            // The first round is always sent. Later rounds go on only while some row is unhashed
            // or has a hash not yet sent.
            if (!anyNew && round > 0) break;
            var counts = await SendManifestAsync(catalogPath, catalogId, roundFiles, ct);
            // Counts from earlier rounds are dropped along with the manifest path.
            if (counts == null) return null; // old worker: per-file fallback for the whole scan
            foreach (var (status, n) in counts) total[status] = total.GetValueOrDefault(status) + n;
            // Stop when this round held a hash the server already had, or when it returned no
            // results. No results records nothing, so the next query would return the same rows.
            if (roundFiles.Any(h => h.Sha256 != null && h.ManifestSha == h.Sha256) || counts.Values.Sum() == 0) break;
            if (started.Elapsed >= ManifestBudget) break; // bounded scan; the next tick continues
        }
        return total;
    }

    public Task<Dictionary<ManifestStatus, int>?> SendManifestAsync(string catalogPath, Guid catalogId,
        int maxFiles, CancellationToken ct)
        => SendManifestAsync(catalogPath, catalogId, state.PendingManifest(catalogPath, maxFiles), ct);

    private async Task<Dictionary<ManifestStatus, int>?> SendManifestAsync(
        string catalogPath, Guid catalogId, IReadOnlyList<AgentStateStore.HashWork> work, CancellationToken ct)
    {
        var counts = new Dictionary<ManifestStatus, int>();

        // Hash in parallel, collect pairs for the batch calls.
        var hashed = new (ManifestItem Item, string Hash)?[work.Count];
        await Parallel.ForEachAsync(Enumerable.Range(0, work.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, HashParallelism), CancellationToken = ct },
            async (i, token) =>
            {
                var h = work[i];
                if (h.RootPath == null || h.RelPath == null) return; // catalog row without a file row
                var fi = new FileInfo(h.LocalPath);
                // Size mismatches and missing files leave their slot empty with no error recorded.
                if (!fi.Exists || fi.Length != h.Size) return; // changed since scan: next pass handles it
                var hash = h.Sha256;
                if (hash == null)
                {
                    try { hash = await HashFileAsync(h.LocalPath, token); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { state.UpdateFile(catalogPath, h.Uuid, error: ex.Message); return; }
                    state.UpdateFile(catalogPath, h.Uuid, sha256: hash);
                }
                hashed[i] = (new ManifestItem(h.Uuid, h.RootPath, h.RelPath, h.Size, hash), hash);
            });

        var sendable = hashed.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // Sends in groups of ManifestBatch, so the public overload with a larger maxFiles still
        // posts in bounded batches.
        foreach (var chunk in sendable.Chunk(ManifestBatch))
        {
            IReadOnlyList<ManifestResult> results;
            try { results = await api.SendManifestAsync(catalogId, chunk.Select(c => c.Item).ToList(), ct); }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            { return null; } // old worker: signal fallback
            // Keys are uppercased so result UUIDs match whatever their case. Results for UUIDs not
            // in this batch are ignored.
            var hashByUuid = chunk.ToDictionary(c => c.Item.Uuid.ToUpperInvariant(), c => c.Hash);
            foreach (var r in results)
            {
                if (!hashByUuid.TryGetValue(r.Uuid.ToUpperInvariant(), out var hash)) continue;
                state.RecordManifest(catalogPath, r.Uuid, hash, r.Status);
                counts[r.Status] = counts.GetValueOrDefault(r.Status) + 1;
            }
        }
        return counts;
    }
}
