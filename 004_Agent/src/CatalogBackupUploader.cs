using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using com.dalderix.Catalog;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Uploads catalog files, gzipped first so a changed catalog costs little to send again.
/// A changed catalog gets a new copy only once <see cref="MinInterval"/> has passed since
/// the last one was prepared; a prepared copy is always finished. Work is done in stages
/// persisted in agent state, so the agent can quit and resume.
/// </summary>
public sealed class CatalogBackupUploader(AgentStateStore state, DaldeRixApiClient api, string pendingDirectory, ILogger? log = null)
{
    readonly ILogger _log = log ?? NullLogger.Instance;

    /// <summary>Smallest delay between two copies of the same catalog.</summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.Zero;

    /// <summary>Clock for decisions about timing; overridable for tests.</summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Holds the JSON of the spooled copy still to upload; cleared once it is finished or its spool
    /// file is gone.
    /// </summary>
    static string Key(string catalogPath) => "catalog_backup_pending:" + catalogPath;

    /// <summary>
    /// SHA-256 of the uncompressed catalog last recorded as backed up.
    /// </summary>
    static string DoneKey(string catalogPath) => "catalog_backup_sha:" + catalogPath;

    /// <summary>
    /// Time the last copy was prepared, written in round-trip "O" form.
    /// </summary>
    static string AtKey(string catalogPath) => "catalog_backup_at:" + catalogPath;

    /// <summary>
    /// Set while a changed catalog waits out MinInterval; cleared when a copy is prepared or the
    /// catalog matches the backed-up one again.
    /// </summary>
    static string DueKey(string catalogPath) => "catalog_backup_due:" + catalogPath;

    /// <summary>
    /// A missing or unreadable time counts as never prepared, so the next change is copied at once.
    /// </summary>
    DateTimeOffset? LastPreparedAt(string catalogPath) =>
        DateTimeOffset.TryParse(state.GetSetting(AtKey(catalogPath)), out var at) ? at : null;

    /// <summary>Is a catalog never copied yet, or one that changed and has waited <see cref="MinInterval"/>, due a copy?</summary>
    public bool IsDue(string catalogPath) =>
        (state.GetSetting(DueKey(catalogPath)) != null || LastPreparedAt(catalogPath) is null)
        && Now() - LastPreparedAt(catalogPath) is var waited
        && (waited is not { } w || w >= MinInterval);

    /// <summary>
    /// Notices a new or changed snapshot and gzips it into a spool file.
    /// Returns true when there is something to upload.
    /// </summary>
    public async Task<bool> PrepareAsync(string catalogPath, CatalogSnapshot snapshot, CancellationToken ct)
    {
        string sha;
        long size;
        // Read-only and shared, so the snapshot may stay open elsewhere. Its size is taken before
        // hashing.
        await using (var fs = new FileStream(snapshot.SnapshotPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            size = fs.Length;
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
        }

        if (state.GetSetting(DoneKey(catalogPath)) == sha)
        {
            // The catalog went back to what is already uploaded, whatever changed in
            // between; the copy that was still owed needs nothing.
            state.SetSetting(DueKey(catalogPath), null);
            return false;
        }

        var existing = Load(catalogPath);
        // The same content is already spooled, so it is not compressed again and any UploadId
        // saved with it is kept for resuming.
        if (existing?.Sha256 == sha && File.Exists(existing.GzPath))
        {
            return true;
        }

        // The first copy of a catalog is allowed at once; after that a changed catalog
        // waits until MinInterval has passed since the last copy was prepared.
        if (LastPreparedAt(catalogPath) is { } last && Now() - last < MinInterval)
        {
            // Lets IsDue report this catalog once the interval has passed.
            state.SetSetting(DueKey(catalogPath), "1");

            _log.LogInformation(
                "Catalog changed; its backup waits until {Next:t} (at most one every {Minutes:0} min)",
                (last + MinInterval).ToLocalTime(),
                MinInterval.TotalMinutes);

            return false;
        }

        Directory.CreateDirectory(pendingDirectory);
        // A fresh random name opened with CreateNew, so an existing spool file is never
        // overwritten.
        var gz = Path.Combine(pendingDirectory, $"{Guid.NewGuid():N}.lrcat.gz");
        await using (var snapshotStream = new FileStream(snapshot.SnapshotPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
        await using (var dst = new FileStream(gz, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024))
        await using (var zip = new System.IO.Compression.GZipStream(dst, System.IO.Compression.CompressionLevel.Optimal))
        {
            await snapshotStream.CopyToAsync(zip, ct);
        }

        // The gzip stream was disposed above, writing its last bytes, so the length and hash cover
        // the whole file.
        string compressedSha;
        long compressedLength;
        await using (var gzStream = File.OpenRead(gz))
        {
            compressedLength = gzStream.Length;
            compressedSha = Convert.ToHexStringLower(await SHA256.HashDataAsync(gzStream, ct));
        }

        if (existing != null)
        {
            // The older spool is removed only after the new one is fully written.
            TryDelete(existing.GzPath); // superseded by the newer copy
        }

        // No UploadId yet: the next upload starts a new one for this content.
        Save(catalogPath, new Pending(gz, sha, size, compressedSha, compressedLength, null));
        state.SetSetting(AtKey(catalogPath), Now().ToString("O"));
        state.SetSetting(DueKey(catalogPath), null);

        _log.LogInformation("Catalog backup prepared: {Size:N0} → {Compressed:N0} bytes", size, compressedLength);

        return true;
    }

    /// <summary>
    /// Sends the pending gzip file in chunks, starting a new upload or resuming the one
    /// already started.
    /// </summary>
    public async Task<CatalogBackupReport> UploadPendingAsync(string catalogPath, Guid catalogId, FileUploader uploader, CancellationToken ct)
    {
        var p = Load(catalogPath);
        if (p == null || !File.Exists(p.GzPath))
        {
            if (p != null)
            {
                state.SetSetting(Key(catalogPath), null);
            }

            return new CatalogBackupReport(true, false, 0, 0, null);
        }

        // Resumes only an upload the service still has open. An unknown or already complete one is
        // started again.
        var upload = p.UploadId is { } id ? await api.GetUploadAsync(id, ct) : null;
        if (upload == null || upload.Complete)
        {
            // Left pending while the quota is paused.
            if (uploader.Quota?.Paused == true)
            {
                // The copy stays pending and nothing is started while the quota is paused.
                return new CatalogBackupReport(true, false, p.Size, p.CompressedLength, p.Sha256);
            }

            StartCatalogBackupResult start;
            try
            {
                start = await api.StartCatalogBackupAsync(
                    catalogId,
                    new StartCatalogBackupRequest(p.Sha256, p.Size, p.CompressedLength, p.CompressedSha256),
                    ct);
            }
            catch (QuotaExceededException ex) when (uploader.Quota != null)
            {
                uploader.Quota.Exceeded(ex);
                return new CatalogBackupReport(true, false, p.Size, p.CompressedLength, p.Sha256);
            }

            uploader.Quota?.Accepted();

            // The service already holds this content, so it is recorded as done without sending.
            if (start.Unchanged)
            {
                Finish(catalogPath, p);

                return new CatalogBackupReport(true, false, p.Size, p.CompressedLength, p.Sha256);
            }

            upload = start.Upload!;
            // The UploadId is saved before any chunk is sent, so a stop partway through resumes
            // the same upload.
            Save(catalogPath, p with { UploadId = upload.UploadId });
        }

        await uploader.SendChunksAsync(upload, p.GzPath, ct);
        Finish(catalogPath, p);

        _log.LogInformation("Catalog backup uploaded ({Compressed:N0} bytes)", p.CompressedLength);

        return new CatalogBackupReport(false, true, p.Size, p.CompressedLength, p.Sha256);
    }

    void Finish(string catalogPath, Pending p)
    {
        // The done hash is written before the pending entry is cleared and the spool deleted.
        state.SetSetting(DoneKey(catalogPath), p.Sha256);
        state.SetSetting(Key(catalogPath), null);
        TryDelete(p.GzPath);
    }

    Pending? Load(string catalogPath)
    {
        var json = state.GetSetting(Key(catalogPath));

        return json == null ? null : JsonSerializer.Deserialize<Pending>(json);
    }

    void Save(string catalogPath, Pending p) =>
        state.SetSetting(Key(catalogPath), JsonSerializer.Serialize(p));

    /// <summary>
    /// Only IOException is swallowed; other failures still propagate.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    sealed record Pending(string GzPath, string Sha256, long Size, string CompressedSha256, long CompressedLength, Guid? UploadId);

    /// <summary>
    /// Downloads a catalog backup and unzips it to <paramref name="targetPath"/>; it
    /// refuses to write where a file already exists.
    /// </summary>
    public static async Task RestoreAsync(DaldeRixApiClient api, Guid catalogId, Guid backupId, string targetPath, CancellationToken ct = default)
    {
        targetPath = Path.GetFullPath(targetPath);
        if (File.Exists(targetPath))
        {
            throw new IOException("Refusing to overwrite " + targetPath);
        }

        // Data is written beside the target first, so an interrupted restore leaves nothing at the
        // target path.
        var tmp = targetPath + ".restoring";
        if (File.Exists(tmp))
        {
            // Leftover from an earlier interrupted restore.
            File.Delete(tmp);
        }

        await using (var download = await api.DownloadCatalogBackupAsync(catalogId, backupId, ct))
        await using (var unzip = new System.IO.Compression.GZipStream(download, System.IO.Compression.CompressionMode.Decompress))
        await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
        {
            await unzip.CopyToAsync(dst, ct);
        }

        // Without an overwrite flag this throws if a file appeared at the target during the
        // download.
        File.Move(tmp, targetPath);
    }
}
