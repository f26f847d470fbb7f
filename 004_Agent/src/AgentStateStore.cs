using System.Text.Json;
using com.dalderix.Catalog;
using Microsoft.Data.Sqlite;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's state in one SQLite file: settings, catalogs, photos, the outbox, files and folder sources.
/// The agent's loops share one instance, so every call takes the store's lock around the one connection.
/// </summary>
public sealed class AgentStateStore : IDisposable
{
    /// <summary>
    /// The uuid columns use NOCASE, matching the OrdinalIgnoreCase dictionary LivePhotos returns.
    /// Outbox seq is AUTOINCREMENT, so it only grows and keeps the order batches were queued in.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS catalogs (path TEXT PRIMARY KEY, catalog_id TEXT, local_id TEXT, cursor REAL,
            last_sync TEXT, file_stamp TEXT);
        CREATE TABLE IF NOT EXISTS photos (catalog TEXT NOT NULL, uuid TEXT NOT NULL COLLATE NOCASE, fingerprint TEXT,
            PRIMARY KEY (catalog, uuid));
        CREATE TABLE IF NOT EXISTS outbox (seq INTEGER PRIMARY KEY AUTOINCREMENT, batch_id TEXT NOT NULL, catalog TEXT NOT NULL,
            change_set TEXT NOT NULL, cursor_after REAL);
        CREATE TABLE IF NOT EXISTS files (catalog TEXT NOT NULL, uuid TEXT NOT NULL COLLATE NOCASE, local_path TEXT NOT NULL,
            root_path TEXT, rel_path TEXT, size INTEGER, mtime INTEGER, image_id INTEGER NOT NULL, touch_time REAL NOT NULL,
            orientation TEXT, file_format TEXT, is_video INTEGER NOT NULL DEFAULT 0, deleted INTEGER NOT NULL DEFAULT 0,
            sha256 TEXT, upload_id TEXT, original_done INTEGER NOT NULL DEFAULT 0, manifest_sha TEXT, manifest_status TEXT,
            rendition_source INTEGER, rendition_edit_time REAL, rendition_touch REAL, error TEXT,
            PRIMARY KEY (catalog, uuid));
        CREATE TABLE IF NOT EXISTS folder_sources (root TEXT PRIMARY KEY, source_id TEXT, paused_reason TEXT, last_full_scan TEXT);
        CREATE TABLE IF NOT EXISTS folder_files (root TEXT NOT NULL, rel_path TEXT NOT NULL, size INTEGER NOT NULL,
            mtime INTEGER NOT NULL, sha256 TEXT NOT NULL, done INTEGER NOT NULL, PRIMARY KEY (root, rel_path));
        """;

    private readonly SqliteConnection _db;
    private readonly Lock _lock = new();
    /// <summary>
    /// Set only while InTransaction runs; null otherwise, so each command runs on its own.
    /// </summary>
    private SqliteTransaction? _tx;

    /// <summary>Opens the store, making its folder and tables the first time.</summary>
    public AgentStateStore(string databasePath)
    {
        // GetFullPath gives a bare file name its directory; GetDirectoryName of a bare name is
        // empty, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // Without pooling, disposing the connection closes the database file rather than leaving
        // it open in a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        _db.Open();
        // Every CREATE is IF NOT EXISTS, so opening an existing store changes nothing. WAL journal
        // mode stays set in the file once set.
        Execute("PRAGMA journal_mode=WAL;" + Schema);
    }

    /// <summary>
    /// Null when the key was never set or was removed.
    /// </summary>
    public string? GetSetting(string key) =>
        Query("SELECT value FROM settings WHERE key = $key", r => r.GetString(0), ("$key", key)).FirstOrDefault();

    /// <summary>Sets a setting; null removes it.</summary>
    public void SetSetting(string key, string? value) =>
        Execute(value is null
            ? "DELETE FROM settings WHERE key = $key"
            : "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
            ("$key", key), ("$value", value));

    /// <summary>
    /// Only the exact value "1" excludes videos; an unset setting includes them.
    /// </summary>
    public bool ExcludeVideos => GetSetting("exclude_videos") == "1";

    /// <summary>What the agent knows of a catalog: the service's id for it, the cursor, the file it last read.</summary>
    public CatalogSyncState? GetCatalogState(string catalogPath) =>
        Query("SELECT catalog_id, local_id, cursor, last_sync, file_stamp FROM catalogs WHERE path = $path",
            r => new CatalogSyncState(catalogPath, r.IsDBNull(0) ? null : Guid.Parse(r.GetString(0)), Str(r, 1),
                r.IsDBNull(2) ? null : r.GetDouble(2), r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)), Str(r, 4)),
            ("$path", catalogPath)).FirstOrDefault();

    /// <summary>
    /// Every column is overwritten, so a null field in s clears what was stored. LastSyncAt is
    /// written in round-trip "O" form, which GetCatalogState parses back.
    /// </summary>
    public void SaveCatalogState(CatalogSyncState s) =>
        Execute("""
            INSERT INTO catalogs (path, catalog_id, local_id, cursor, last_sync, file_stamp)
            VALUES ($path, $id, $local, $cursor, $at, $stamp)
            ON CONFLICT (path) DO UPDATE SET catalog_id = $id, local_id = $local, cursor = $cursor, last_sync = $at, file_stamp = $stamp
            """, ("$path", s.CatalogPath), ("$id", s.ServerCatalogId?.ToString()), ("$local", s.LocalCatalogId),
            ("$cursor", s.Cursor), ("$at", s.LastSyncAt?.ToString("O")), ("$stamp", s.FileStamp));

    /// <summary>The photos the service was last told about, with their keyword/collection fingerprints.</summary>
    public Dictionary<string, string?> LivePhotos(string catalogPath) =>
        Query("SELECT uuid, fingerprint FROM photos WHERE catalog = $catalog", r => (r.GetString(0), Str(r, 1)), ("$catalog", catalogPath))
            .ToDictionary(p => p.Item1, p => p.Item2, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// COUNT(*) always yields one row, so [0] is there even for an unknown catalog.
    /// </summary>
    public int LivePhotoCount(string catalogPath) =>
        Query("SELECT COUNT(*) FROM photos WHERE catalog = $catalog", r => r.GetInt32(0), ("$catalog", catalogPath))[0];

    /// <summary>
    /// Puts a pass's batches in the outbox and, in the same transaction, moves the catalog's state and its live
    /// photos on to what those batches tell the service: neither moves unless the batches are safely kept.
    /// </summary>
    public void Enqueue(CatalogSyncState state, IReadOnlyList<MetadataChangeSet> batches, IReadOnlyDictionary<string, string?> livePhotos)
    {
        InTransaction(() =>
        {
            // Every batch of the pass carries the same cursor_after, the cursor in state that the
            // catalog moves to.
            foreach (var set in batches)
                Execute("INSERT INTO outbox (batch_id, catalog, change_set, cursor_after) VALUES ($id, $catalog, $set, $cursor)",
                    ("$id", set.BatchId.ToString()), ("$catalog", state.CatalogPath),
                    ("$set", JsonSerializer.Serialize(set, DaldeRixApiClient.JsonOptions)), ("$cursor", state.Cursor));
            // With no batches at all, the state and live photos still move on.
            SaveCatalogState(state);
            // The live photos are replaced wholesale, so a photo left out of livePhotos is
            // dropped. uuid is compared without case, so two keys differing only in case collide
            // on the primary key and the whole pass is rolled back.
            Execute("DELETE FROM photos WHERE catalog = $catalog", ("$catalog", state.CatalogPath));
            foreach (var (uuid, fingerprint) in livePhotos)
                Execute("INSERT INTO photos (catalog, uuid, fingerprint) VALUES ($catalog, $uuid, $fp)",
                    ("$catalog", state.CatalogPath), ("$uuid", uuid), ("$fp", fingerprint));
        });
    }

    /// <summary>The batches not yet accepted by the service, oldest first.</summary>
    public IReadOnlyList<OutboxItem> Outbox() =>
        Query("SELECT batch_id, catalog, change_set, cursor_after FROM outbox ORDER BY seq",
            r => new OutboxItem(Guid.Parse(r.GetString(0)), r.GetString(1),
                JsonSerializer.Deserialize<MetadataChangeSet>(r.GetString(2), DaldeRixApiClient.JsonOptions)!,
                r.IsDBNull(3) ? null : r.GetDouble(3)));

    /// <summary>
    /// Removing a batch id that is not in the outbox does nothing.
    /// </summary>
    public void RemoveFromOutbox(Guid batchId) => Execute("DELETE FROM outbox WHERE batch_id = $id", ("$id", batchId.ToString()));

    public int OutboxCount() => Query("SELECT COUNT(*) FROM outbox", r => r.GetInt32(0))[0];

    /// <summary>
    /// Records where each photo's file is. A file that moved or changed loses its hash, upload and manifest
    /// answer; photos no longer in the catalog are marked deleted.
    /// </summary>
    public void RecordFiles(string catalogPath, IEnumerable<(string Uuid, PhotoFileLocation File, bool IsVideo)> files)
    {
        InTransaction(() =>
        {
            // Every file is marked deleted first, and the upsert below sets deleted = 0 again for
            // each one still listed, so a photo absent from files stays deleted; an empty files
            // marks the whole catalog deleted. Being one transaction, a failure part-way leaves
            // the old rows as they were.
            Execute("UPDATE files SET deleted = 1 WHERE catalog = $catalog", ("$catalog", catalogPath));
            foreach (var (uuid, f, video) in files)
        {
                // A file not on disk gives null size and mtime; mtime is kept as UTC ticks.
                var info = new FileInfo(f.AbsolutePath);
                // SET expressions read the row as it was before this update, so "same" compares
                // the stored path, size and mtime with the new ones wherever it sits in the list.
                // IS lets a missing file (null size and mtime) match a stored null. A CASE with no
                // ELSE gives NULL, so a moved or changed file loses its hash, upload, manifest
                // answer and error; original_done is NOT NULL, so it falls back to 0. Rendition
                // columns are left alone. Replace swaps every "same" in the text, so no column
                // name or literal here may contain that word.
                Execute("""
                    INSERT INTO files (catalog, uuid, local_path, root_path, rel_path, size, mtime, image_id, touch_time,
                        orientation, file_format, is_video)
                    VALUES ($catalog, $uuid, $path, $root, $rel, $size, $mtime, $image, $touch, $orientation, $format, $video)
                    ON CONFLICT (catalog, uuid) DO UPDATE SET deleted = 0, root_path = $root, rel_path = $rel,
                        image_id = $image, touch_time = $touch, orientation = $orientation, file_format = $format, is_video = $video,
                        sha256 = CASE WHEN same THEN sha256 END, upload_id = CASE WHEN same THEN upload_id END,
                        original_done = CASE WHEN same THEN original_done ELSE 0 END,
                        manifest_sha = CASE WHEN same THEN manifest_sha END, manifest_status = CASE WHEN same THEN manifest_status END,
                        error = CASE WHEN same THEN error END, local_path = $path, size = $size, mtime = $mtime
                    """.Replace("same", "(local_path = $path AND size IS $size AND mtime IS $mtime)"),
                    ("$catalog", catalogPath), ("$uuid", uuid), ("$path", f.AbsolutePath), ("$root", f.RootPath),
                    ("$rel", f.RelPath), ("$size", info.Exists ? info.Length : null),
                    ("$mtime", info.Exists ? info.LastWriteTimeUtc.Ticks : null), ("$image", f.ImageId),
                    ("$touch", f.TouchTime), ("$orientation", f.Orientation), ("$format", f.FileFormat), ("$video", video));
            }
        });
    }

    /// <summary>The folders the catalog's photos live in.</summary>
    public IEnumerable<string> CatalogRoots(string catalogPath) =>
        Query("SELECT DISTINCT root_path FROM files WHERE catalog = $catalog AND deleted = 0 AND root_path IS NOT NULL",
            r => r.GetString(0), ("$catalog", catalogPath));

    /// <summary>What the error of a file whose original is not on this computer says.</summary>
    public const string FileMissing = "file missing";

    /// <summary>The catalog's photo files: originals and previews uploaded, of all, and how many are not on this computer.</summary>
    public (int Uploaded, int Previews, int Total, int Cloud) FileCounts(string catalogPath) =>
        Query("""
            SELECT COALESCE(SUM(original_done), 0), COUNT(rendition_source), COUNT(*), COALESCE(SUM(error = $missing), 0)
            FROM files WHERE catalog = $catalog AND deleted = 0
            """, r => (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)), ("$catalog", catalogPath), ("$missing", FileMissing))[0];

    /// <summary>Videos left out because videos are excluded.</summary>
    public int SkippedVideos(string catalogPath) => ExcludeVideos
        ? Query("SELECT COUNT(*) FROM files WHERE catalog = $catalog AND deleted = 0 AND is_video = 1", r => r.GetInt32(0),
            ("$catalog", catalogPath))[0]
        : 0;
    /// <summary>
    /// Files with work left: an original not yet uploaded, or a rendition older than the photo's last edit. With
    /// <paramref name="manifestAware"/>, an original is only wanted once the manifest asked for it at its hash.
    /// Files that failed last time come last, so they can't crowd out the rest.
    /// </summary>
    public IReadOnlyList<FileWork> PendingFiles(string catalogPath, bool originals = true, bool renditions = true, int limit = 200,
        bool manifestAware = false, bool includeDone = false, bool includeDeleted = false, bool includeVideos = false) =>
        Query("""
            SELECT uuid, local_path, size, original_done, sha256, manifest_sha, manifest_status,
                rendition_touch IS NULL OR rendition_touch < touch_time, touch_time, rendition_source, rendition_edit_time,
                image_id, orientation, file_format, upload_id
            FROM files
            WHERE catalog = $catalog AND ($deleted OR deleted = 0) AND ($videos OR is_video = 0)
              AND ($done
                OR ($originals AND original_done = 0 AND (NOT $manifest OR (manifest_status = 'Upload' AND manifest_sha = sha256)))
                OR ($renditions AND (rendition_touch IS NULL OR rendition_touch < touch_time)))
            ORDER BY error IS NOT NULL, touch_time
            LIMIT $limit
            """, r => new FileWork(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetInt64(2), r.GetBoolean(3),
                Str(r, 4), Str(r, 5), Str(r, 6), r.GetBoolean(7), r.GetDouble(8),
                r.IsDBNull(9) ? null : (RenditionSource)r.GetInt32(9), r.IsDBNull(10) ? null : r.GetDouble(10),
                r.GetInt64(11), Str(r, 12), Str(r, 13) ?? "", r.IsDBNull(14) ? null : Guid.Parse(r.GetString(14))),
            ("$catalog", catalogPath), ("$deleted", includeDeleted), ("$videos", includeVideos || !ExcludeVideos),
            ("$done", includeDone), ("$originals", originals), ("$renditions", renditions), ("$manifest", manifestAware),
            ("$limit", limit));

    /// <summary>Originals still to be answered for by the manifest, those with no answer for their hash first.</summary>
    public IReadOnlyList<HashWork> PendingManifest(string catalogPath, int limit) =>
        Query("""
            SELECT uuid, local_path, root_path, rel_path, size, sha256, manifest_sha FROM files
            WHERE catalog = $catalog AND deleted = 0 AND original_done = 0 AND size IS NOT NULL AND ($videos OR is_video = 0)
            ORDER BY manifest_sha IS sha256 AND sha256 IS NOT NULL, error IS NOT NULL, touch_time
            LIMIT $limit
            """, r => new HashWork(r.GetString(0), r.GetString(1), Str(r, 2), Str(r, 3), r.GetInt64(4), Str(r, 5), Str(r, 6)),
            ("$catalog", catalogPath), ("$videos", !ExcludeVideos), ("$limit", limit));

    /// <summary>Records what happened to a file: each call's <paramref name="error"/> replaces the last one, so a
    /// step that worked clears it.</summary>
    public void UpdateFile(string catalogPath, string uuid, bool? originalDone = null, string? sha256 = null, Guid? uploadId = null,
        string? error = null, bool clearUpload = false) =>
        Execute("""
            UPDATE files SET original_done = COALESCE($done, original_done), sha256 = COALESCE($sha, sha256),
                upload_id = CASE WHEN $clear THEN NULL ELSE COALESCE($upload, upload_id) END, error = $error
            WHERE catalog = $catalog AND uuid = $uuid
            """, ("$catalog", catalogPath), ("$uuid", uuid), ("$done", originalDone), ("$sha", sha256),
            ("$upload", uploadId?.ToString()), ("$clear", clearUpload), ("$error", error));

    /// <summary>
    /// Notes that the photo's rendition was dealt with at <paramref name="touchTime"/>; a rendition the service
    /// took also keeps its source and edit time, so only a better one is sent later.
    /// </summary>
    public void RecordRendition(string catalogPath, string uuid, RenditionSource? source, double? editTime, double touchTime) =>
        Execute("""
            UPDATE files SET rendition_touch = MAX(COALESCE(rendition_touch, $touch), $touch),
                rendition_source = COALESCE($source, rendition_source),
                rendition_edit_time = CASE WHEN $source IS NULL THEN rendition_edit_time ELSE $edit END
            WHERE catalog = $catalog AND uuid = $uuid
            """, ("$catalog", catalogPath), ("$uuid", uuid), ("$source", (int?)source), ("$edit", editTime), ("$touch", touchTime));

    /// <summary>The manifest's answer for the file at this hash; Present means the service already holds it.</summary>
    public void RecordManifest(string catalogPath, string uuid, string sha256, ManifestStatus status) =>
        Execute("""
            UPDATE files SET manifest_sha = $sha, manifest_status = $status,
                original_done = CASE WHEN $status = 'Present' AND sha256 = $sha THEN 1 ELSE original_done END
            WHERE catalog = $catalog AND uuid = $uuid
            """, ("$catalog", catalogPath), ("$uuid", uuid), ("$sha", sha256), ("$status", status.ToString()));

    /// <summary>A backup folder's source; an empty one for a folder never scanned.</summary>
    public FolderSource GetFolderSource(string root) =>
        Query("SELECT source_id, paused_reason, last_full_scan FROM folder_sources WHERE root = $root",
            r => new FolderSource(r.IsDBNull(0) ? null : Guid.Parse(r.GetString(0)), Str(r, 1),
                r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2))), ("$root", root)).FirstOrDefault()
        ?? new FolderSource(null, null, null);

    /// <summary>Keeps the source id (null keeps the one known), pauses with a reason or lifts the pause, and
    /// notes when the folder was last walked.</summary>
    public void SaveFolderSource(string root, Guid? sourceId, bool paused, string? reason = null, DateTimeOffset? scannedAt = null) =>
        Execute("""
            INSERT INTO folder_sources (root, source_id, paused_reason, last_full_scan) VALUES ($root, $id, $reason, $at)
            ON CONFLICT (root) DO UPDATE SET source_id = COALESCE($id, source_id),
                paused_reason = CASE WHEN $paused THEN COALESCE($reason, paused_reason) END, last_full_scan = COALESCE($at, last_full_scan)
            """, ("$root", root), ("$id", sourceId?.ToString()), ("$paused", paused),
            ("$reason", paused ? reason ?? "Paused" : null), ("$at", scannedAt?.ToString("O")));

    /// <summary>Files of a backup folder backed up (Done) and still to go (Queued).</summary>
    public (int Done, int Queued) FolderCounts(string root) =>
        Query("SELECT COALESCE(SUM(done), 0), COALESCE(SUM(1 - done), 0) FROM folder_files WHERE root = $root",
            r => (r.GetInt32(0), r.GetInt32(1)), ("$root", root))[0];

    /// <summary>The files of a backup folder as last seen, by path below it.</summary>
    public Dictionary<string, FolderFile> FolderFiles(string root) =>
        Query("SELECT rel_path, size, mtime, sha256, done FROM folder_files WHERE root = $root",
            r => new FolderFile(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3), r.GetBoolean(4)), ("$root", root))
            .ToDictionary(f => f.RelPath, PathUtil.Comparer);

    /// <summary>
    /// The path's row is replaced whole, done included.
    /// </summary>
    public void SaveFolderFile(string root, FolderFile f) =>
        Execute("""
            INSERT INTO folder_files (root, rel_path, size, mtime, sha256, done) VALUES ($root, $rel, $size, $mtime, $sha, $done)
            ON CONFLICT (root, rel_path) DO UPDATE SET size = $size, mtime = $mtime, sha256 = $sha, done = $done
            """, ("$root", root), ("$rel", f.RelPath), ("$size", f.Size), ("$mtime", f.MTime), ("$sha", f.Sha256), ("$done", f.Done));

    public void RemoveFolderFile(string root, string relPath) =>
        Execute("DELETE FROM folder_files WHERE root = $root AND rel_path = $rel", ("$root", root), ("$rel", relPath));

    public void Dispose()
    {
        // Taking the lock waits for a running call to finish before the connection closes.
        using (_lock.EnterScope()) _db.Dispose();
    }

    /// <summary>Runs <paramref name="work"/> as one transaction: all of it is kept, or none.</summary>
    private void InTransaction(Action work)
    {
        // The lock is held for the whole transaction, so another loop's call can't slip its
        // statements in. System.Threading.Lock is re-entrant, so the Execute and Query calls
        // inside work() take it again on the same thread.
        using (_lock.EnterScope())
        {
            // If work() throws, Commit is skipped and disposing tx rolls everything back.
            using var tx = _tx = _db.BeginTransaction();
            // _tx is cleared in finally, before tx is disposed, so no later command is handed a
            // finished transaction.
            try
            {
                work();
                tx.Commit();
            }
            finally { _tx = null; }
        }
    }

    private int Execute(string sql, params (string Name, object? Value)[] args)
    {
        using (_lock.EnterScope())
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] args)
    {
        using (_lock.EnterScope())
        {
            using var cmd = Command(sql, args);
            using var r = cmd.ExecuteReader();
            // All rows are read into the list while the lock is held, so no reader is left open
            // once it is released; read runs under the lock too.
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite refuses a command on a connection with an open transaction unless
        // the command names that transaction, so every command made inside InTransaction picks it
        // up from _tx.
        cmd.Transaction = _tx;
        // A null must go in as DBNull to bind as SQL NULL. Bools bind as 1 and 0, which the SQL
        // uses directly in its conditions.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>A photo's file with what the uploads know about it.</summary>
    public sealed record FileWork(string Uuid, string LocalPath, long? Size, bool OriginalDone, string? Sha256, string? ManifestSha,
        string? ManifestStatus, bool NeedsRendition, double TouchTime, RenditionSource? RenditionSource, double? RenditionEditTime,
        long ImageId, string? Orientation, string FileFormat, Guid? UploadId);

    /// <summary>A photo's file waiting for the manifest: its place under its root and its hash, once known.</summary>
    public sealed record HashWork(string Uuid, string LocalPath, string? RootPath, string? RelPath, long Size, string? Sha256, string? ManifestSha);

    /// <summary>A file of a backup folder: what it was when last seen (write time in ticks), and whether the service has it.</summary>
    public sealed record FolderFile(string RelPath, long Size, long MTime, string Sha256, bool Done);

    /// <summary>A backup folder's source on the service, its pause and its last full scan.</summary>
    public sealed record FolderSource(Guid? SourceId, string? PausedReason, DateTimeOffset? LastFullScan);
}
