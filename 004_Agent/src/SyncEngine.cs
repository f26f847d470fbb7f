using System.Diagnostics;
using com.dalderix.Catalog;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Cursor is the newest touch time read in this pass, or the stored one when the catalog was not
/// read.
/// </summary>
public sealed record SyncReport(string CatalogPath, int Upserts, int Deletes, int Batches,
                                double? Cursor, TimeSpan Elapsed, bool FullScan)
{
    public required FileSyncReport Files { get; init; }
    public required CatalogBackupReport CatalogBackup { get; init; }

    /// <summary>A pass that did not run: no catalog, or Lightroom holding it.</summary>
    public static SyncReport Skipped(string? catalogPath) =>
        new(catalogPath ?? "", 0, 0, 0, null, TimeSpan.Zero, false)
        {
            Files = new FileSyncReport(0, 0, 0, 0, 0, 0),
            CatalogBackup = new CatalogBackupReport(true, false, 0, 0, null),
        };
}

/// <summary>What one upload pass did with the photos' files.</summary>
public sealed record FileSyncReport(int Uploaded, int Cached, int Failed, int Skipped, long BytesUploaded, long BytesCached)
{
    /// <summary>How the service answered the manifest, by status.</summary>
    public Dictionary<ManifestStatus, int> Manifest { get; init; } = new();
}

/// <summary>What one catalog backup step did: nothing to send, or the copy uploaded.</summary>
public sealed record CatalogBackupReport(bool Skipped, bool Uploaded, long Size, long CompressedLength, string? Sha256);

/// <summary>
/// One sync pass over a catalog, and the calls the agent makes to the service on its behalf.
/// </summary>
public sealed class SyncEngine
{
    private readonly AgentStateStore _state;
    private readonly IDeviceKeyStore _keys;
    private readonly LightroomLockDetector _detector;
    private readonly ILogger _log;

    public SyncEngine(AgentStateStore state, DaldeRixApiClient api, IDeviceKeyStore keys,
        LightroomLockDetector detector, SyncEngineOptions options, ILogger<SyncEngine>? log = null)
    {
        // With no logger given, logging goes to a null logger, so every log call below still
        // works.
        _state = state; _keys = keys; _detector = detector; _log = log ?? NullLogger<SyncEngine>.Instance;
        Api = api; Options = options;
        // The stored key goes on the client before anything else is asked of it, so a restarted agent's
        // first request, whichever it is, already carries it.
        _keyLoaded = LoadKeyAsync();
    }

    private readonly Task _keyLoaded;

    private async Task LoadKeyAsync()
    {
        // A key already on the client is kept as it is. A stored key of length zero counts as
        // none.
        if (string.IsNullOrEmpty(Api.DeviceKey) && await _keys.GetAsync() is { Length: > 0 } key) Api.DeviceKey = key;
    }

    /// <summary>The device key on the client, loaded again if the computer was connected since; none is
    /// <see cref="NotConnectedException"/>.</summary>
    private async Task RequireKeyAsync()
    {
        // The constructor's load has to finish first. Otherwise this check could see an empty key
        // that the load is about to fill.
        await _keyLoaded;
        // The second read from the store picks up a key saved after this engine was built, such as
        // when the computer was connected later.
        if (string.IsNullOrEmpty(Api.DeviceKey)) await LoadKeyAsync();
        if (string.IsNullOrEmpty(Api.DeviceKey)) throw new NotConnectedException();
    }

    public DaldeRixApiClient Api { get; }
    public UploadQuota Quota { get; } = new();
    public SyncEngineOptions Options { get; }

    /// <summary>
    /// One pass: reads what changed in the catalog (only when its file changed since the last pass, or when
    /// asked for a full scan), keeps it in the outbox, sends the outbox, and backs the catalog file up.
    /// </summary>
    /// <exception cref="NotConnectedException">No device key.</exception>
    /// <exception cref="CatalogInUseException">Lightroom has the catalog open.</exception>
    public async Task<SyncReport> SyncOnceAsync(string catalogPath, IProgress<string>? progress = null, bool forceFullScan = false,
        CancellationToken ct = default)
    {
        // The key is checked first, so an unconnected agent fails before it takes a snapshot or
        // touches the state store.
        await RequireKeyAsync();
        var started = Stopwatch.StartNew();
        // The path is made full so every state lookup uses the same string, however the caller
        // spelled it.
        catalogPath = Path.GetFullPath(catalogPath);
        var known = _state.GetCatalogState(catalogPath);
        // The stamp is taken before the catalog is read. If the catalog changes during the read,
        // the stored stamp is already stale, and the next pass reads it again.
        var stamp = FileStamp(catalogPath);
        // One uploader serves both the catalog backup and the file uploads.
        var uploader = Uploader();
        // A backup needs both the option and a spool directory. Without either, the pass reports
        // the backup as skipped.
        var backup = Options.BackupCatalog && Options.PendingBackupDirectory is { } spool
            ? new CatalogBackupUploader(_state, Api, spool, _log) { MinInterval = Options.CatalogBackupInterval, Now = Options.Now }
            : null;

        // A pass with no stored cursor reads everything. Without a read, the cursor stays the
        // stored one.
        var (upserts, deletes, cursor, full) = (0, 0, known?.Cursor, forceFullScan || known?.Cursor is null);
        Guid catalogId;
        // The catalog is read when a full scan is forced, when it is not registered yet, when its
        // files changed, or when a backup is due, because the backup is made from the snapshot.
        if (forceFullScan || known?.ServerCatalogId is null || known.FileStamp != stamp || backup?.IsDue(catalogPath) == true)
        {
            progress?.Report("Reading the catalog");
            using var snapshot = CatalogSnapshot.Create(catalogPath, Options.SnapshotDirectory, _detector);
            var reader = snapshot.CreateReader();
            var info = reader.ReadInfo();
            // Registration happens only once, identified by the store provider id or, failing
            // that, the path.
            catalogId = known?.ServerCatalogId ?? (await Api.RegisterCatalogAsync(new RegisterCatalogRequest(
                info.StoreProviderId ?? catalogPath, Path.GetFileNameWithoutExtension(catalogPath), catalogPath,
                info.DbVersion ?? ""), ct)).CatalogId;
            (upserts, deletes, cursor) = QueueChanges(catalogPath, catalogId, info.StoreProviderId, reader, full ? null : known?.Cursor, stamp);
            // Locations are recorded on every read, including incremental ones.
            RecordFiles(catalogPath, reader);
            // This runs inside the block, while the snapshot is still open; it is disposed at the
            // closing brace.
            if (backup is not null) await backup.PrepareAsync(catalogPath, snapshot, ct);
        }
        else catalogId = known.ServerCatalogId.Value;

        progress?.Report("Sending changes");
        // The outbox is sent even when the catalog was not read, so batches left by a failed send
        // go out on the next pass. If a send throws, the backup and file uploads below do not run.
        var batches = await SendOutboxAsync(ct);
        // This also runs when the catalog was not read, which sends a copy prepared by an earlier
        // pass.
        var catalogBackup = backup is null
            ? new CatalogBackupReport(true, false, 0, 0, null)
            : await backup.UploadPendingAsync(catalogPath, catalogId, uploader, ct);

        var files = new FileSyncReport(0, 0, 0, 0, 0, 0);
        if (Options.UploadOriginals || Options.UploadRenditions)
        {
            progress?.Report("Backing up the photo files");
            using var previews = PreviewCache.Open(catalogPath, Options.SnapshotDirectory);
            files = await uploader.UploadPendingAsync(catalogPath, catalogId, Options.UploadOriginals, Options.UploadRenditions,
                Options.MaxFilesPerSync, ct, previews);
        }
        // When the catalog was not read, Upserts and Deletes are 0.
        return new SyncReport(catalogPath, upserts, deletes, batches, cursor, started.Elapsed, full)
        {
            Files = files,
            CatalogBackup = catalogBackup,
        };
    }

    /// <summary>Keeps where every photo's file is (only below <see cref="SyncEngineOptions.OnlyUnderFolder"/> when set).</summary>
    private void RecordFiles(string catalogPath, CatalogReader reader)
    {
        // A trailing separator is added after trimming any given one, so "D:\Photos" does not also
        // match "D:\Photos2\a.jpg".
        var under = Options.OnlyUnderFolder is { } folder
            ? Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar
            : null;
        _state.RecordFiles(catalogPath, reader.ReadFileLocations()
            .Where(f => under is null || f.Value.AbsolutePath.StartsWith(under, PathUtil.Comparison))
            .Select(f => (f.Key, f.Value, IsVideo(f.Value))));
    }

    /// <summary>
    /// The extension is matched as "*.ext" against the patterns. A file with no extension gives
    /// just "*".
    /// </summary>
    private static bool IsVideo(PhotoFileLocation f) =>
        string.Equals(f.FileFormat, "VIDEO", StringComparison.OrdinalIgnoreCase)
        || FolderBackupOptions.VideoPatterns.Contains("*" + Path.GetExtension(f.AbsolutePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What changed since <paramref name="since"/> (everything when null), the photos whose keywords or
    /// collections changed without a new touch time, and the photos gone, cut into batches and kept.
    /// </summary>
    private (int Upserts, int Deletes, double? Cursor) QueueChanges(string catalogPath, Guid catalogId, string? localId,
        CatalogReader reader, double? since, string stamp)
    {
        var live = _state.LivePhotos(catalogPath);
        var fingerprints = reader.ReadMembershipFingerprints();
        // Membership checks only matter for incremental reads, since a full read returns every
        // photo anyway. A photo with no fingerprint gives null, which counts as changed when a
        // fingerprint is stored.
        var regrouped = since is null ? [] : live
            .Where(p => fingerprints.GetValueOrDefault(p.Key.ToUpperInvariant()) != p.Value)
            .Select(p => p.Key).ToList();
        var changes = reader.ReadChanges(since, regrouped);
        var all = reader.ReadAllUuids();
        // A photo stored as live but missing from the catalog becomes a delete.
        var gone = live.Keys.Where(u => !all.Contains(u)).ToList();

        // Upserts come before deletes, and a chunk can hold both. With 250 changes, 10 gone and
        // BatchSize 100, this makes 3 batches, the last with 50 upserts and 10 deletes. A
        // BatchSize of 0 or less is treated as 1.
        var batches = changes.Photos.Select(p => (Upsert: (PhotoRecord?)p, Delete: (string?)null))
            .Concat(gone.Select(u => (Upsert: (PhotoRecord?)null, Delete: (string?)u)))
            .Chunk(Math.Max(1, Options.BatchSize))
            .Select(chunk => new MetadataChangeSet
            {
                BatchId = Guid.NewGuid(), CatalogId = catalogId, Source = ChangeSource.Snapshot,
                Upserts = chunk.Where(c => c.Upsert is not null).Select(c => c.Upsert!).ToList(),
                Deletes = chunk.Where(c => c.Delete is not null).Select(c => c.Delete!).ToList(),
            }).ToList();
        // The cursor, stamp and live photo set are stored together with the batches. The next pass
        // therefore compares against this read even before the batches are sent.
        _state.Enqueue(new CatalogSyncState(catalogPath, catalogId, localId, changes.MaxTouchTime, Options.Now(), stamp), batches,
            all.ToDictionary(u => u, u => fingerprints.GetValueOrDefault(u.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase));
        // Logging happens only when something was queued.
        if (batches.Count > 0)
            _log.LogInformation("Catalog {Catalog}: {Upserts} changed, {Deletes} removed, {Batches} batch(es) queued",
                catalogPath, changes.Photos.Count, gone.Count, batches.Count);
        return (changes.Photos.Count, gone.Count, changes.MaxTouchTime);
    }

    /// <summary>Sends the outbox in order, dropping each batch the service accepts. A batch that can't be sent
    /// stops the sending; it and the rest wait for the next pass.</summary>
    private async Task<int> SendOutboxAsync(CancellationToken ct)
    {
        var sent = 0;
        foreach (var item in _state.Outbox())
        {
            // A batch is removed only after the push returns. A push that throws leaves it and
            // everything after it queued, and a resend keeps the same BatchId.
            await Api.PushChangesAsync(item.ChangeSet, ct);
            _state.RemoveFromOutbox(item.BatchId);
            sent++;
        }
        return sent;
    }

    /// <summary>Size and write time of the catalog and its write-ahead log: a different stamp, a changed catalog.</summary>
    private static string FileStamp(string catalogPath)
    {
        // Writes can land in the "-wal" file without touching the catalog file, so both are
        // stamped. A missing file gives -1 and 0. For example, a 1,048,576-byte catalog with no
        // wal gives "1048576:<ticks>:-1:0".
        var (db, wal) = (new FileInfo(catalogPath), new FileInfo(catalogPath + "-wal"));
        return $"{(db.Exists ? db.Length : -1)}:{(db.Exists ? db.LastWriteTimeUtc.Ticks : 0)}:" +
               $"{(wal.Exists ? wal.Length : -1)}:{(wal.Exists ? wal.LastWriteTimeUtc.Ticks : 0)}";
    }

    /// <summary>
    /// A new uploader is built on each call, but every one shares the engine's Quota, so quota
    /// state carries across passes and calls.
    /// </summary>
    private FileUploader Uploader() => new(_state, Api, _log)
    {
        Quota = Quota, ChunkSize = Options.UploadChunkSize, Limiter = Options.Limiter,
        ManifestBudget = Options.ManifestBudget, ManifestBatch = Options.ManifestBatch,
    };

    /// <summary>The service's backup status for the catalog; null before it is registered.</summary>
    public async Task<BackupStatus?> GetBackupStatusAsync(string catalogPath, CancellationToken ct = default)
    {
        await RequireKeyAsync();
        // Nothing is registered here. An unregistered catalog gives null without asking the
        // service.
        return _state.GetCatalogState(Path.GetFullPath(catalogPath))?.ServerCatalogId is { } id
            ? await Api.GetBackupStatusAsync(id, ct)
            : null;
    }
    /// <summary>
    /// The service's id for the catalog. While Lightroom holds the catalog no pass can have registered it, so it
    /// is registered by its path here.
    /// </summary>
    private async Task<Guid> CatalogIdAsync(string catalogPath, CancellationToken ct)
    {
        await RequireKeyAsync();
        catalogPath = Path.GetFullPath(catalogPath);
        if (_state.GetCatalogState(catalogPath)?.ServerCatalogId is { } id) return id;
        // Here the path stands in for the local id and the database version is empty. A later pass
        // finds the stored id and does not register again.
        id = (await Api.RegisterCatalogAsync(new RegisterCatalogRequest(catalogPath,
            Path.GetFileNameWithoutExtension(catalogPath), catalogPath, ""), ct)).CatalogId;
        // The cursor and stamp are null, so the next pass reads the whole catalog.
        _state.SaveCatalogState(new CatalogSyncState(catalogPath, id, null, null, null, null));
        return id;
    }

    /// <summary>The plug-in's live edits, sent as one change set of patches.</summary>
    public async Task PushPluginPatchesAsync(string catalogPath, IReadOnlyList<PhotoPatch> patches, CancellationToken ct = default)
    {
        // An empty list neither registers the catalog nor calls the service.
        if (patches.Count == 0) return;
        var result = await Api.PushChangesAsync(new MetadataChangeSet
        {
            BatchId = Guid.NewGuid(), CatalogId = await CatalogIdAsync(catalogPath, ct), Source = ChangeSource.Plugin, Patches = patches,
        }, ct);
        _log.LogInformation("Plug-in changes: {Patched} patched, {Skipped} not known yet", result.Patched, result.Skipped);
    }

    /// <summary>A rendition the plug-in made; false when the service has one at least as fresh.</summary>
    public async Task<bool> UploadPluginRenditionAsync(string catalogPath, string uuid, double editTime, byte[] jpeg,
        CancellationToken ct = default) =>
        await Uploader().UploadPluginRenditionAsync(catalogPath, await CatalogIdAsync(catalogPath, ct), uuid, editTime, jpeg, ct);

    /// <summary>
    /// A gallery export the plug-in made: a poster in one request, a full-size image or a video as a chunked
    /// upload. False when the service has a newer one.
    /// </summary>
    public async Task<bool> UploadGalleryExportAsync(string catalogPath, string uuid, double editTime, string filePath, string? size,
        double? duration, CancellationToken ct = default)
    {
        var catalogId = await CatalogIdAsync(catalogPath, ct);
        // A null size means a poster, which is read whole into memory.
        if (size is null or "poster")
            return await Api.PutGalleryExportAsync(catalogId, uuid, await File.ReadAllBytesAsync(filePath, ct), editTime, ct, size);
        var upload = await Api.StartGalleryExportUploadAsync(catalogId, uuid, new GalleryExportUploadRequest(size, editTime,
            new FileInfo(filePath).Length, await FileUploader.HashFileAsync(filePath, ct), duration), ct);
        // A null start means the service declined the upload, and no chunks are sent.
        if (upload is null) return false;
        await Uploader().SendChunksAsync(upload, filePath, ct);
        return true;
    }

    /// <summary>What the service still wants exported for the catalog's galleries; null before it knows the catalog.</summary>
    public async Task<GalleryExportsWanted?> GetWantedGalleryExportsAsync(string catalogPath, CancellationToken ct = default)
    {
        await RequireKeyAsync();
        return _state.GetCatalogState(Path.GetFullPath(catalogPath))?.ServerCatalogId is { } id
            ? await Api.GetWantedGalleryExportsAsync(id, ct)
            : null;
    }

    /// <summary>Sends a diagnostics zip, with the device key, and returns the service's receipt.</summary>
    public async Task<DiagnosticsReceipt> SendDiagnosticsAsync(Stream zip, string? note, CancellationToken ct = default)
    {
        // The key is required here even though the zip holds no catalog data.
        await RequireKeyAsync();
        return await Api.SendDiagnosticsAsync(zip, note, ct);
    }
}
