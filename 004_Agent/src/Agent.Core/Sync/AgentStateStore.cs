using Microsoft.Data.Sqlite;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's state in one SQLite file: settings, catalogs, photos, the outbox, files and folder sources.
/// The agent's loops share one instance, so every call takes the store's lock around the one connection.
/// </summary>
public sealed class AgentStateStore : IDisposable
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        """;

    private readonly SqliteConnection _db;
    private readonly Lock _lock = new();

    /// <summary>Opens the store, making its folder and tables the first time.</summary>
    public AgentStateStore(string databasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        _db.Open();
        Execute("PRAGMA journal_mode=WAL;" + Schema);
    }

    public string? GetSetting(string key) =>
        Query("SELECT value FROM settings WHERE key = $key", r => r.GetString(0), ("$key", key)).FirstOrDefault();

    /// <summary>Sets a setting; null removes it.</summary>
    public void SetSetting(string key, string? value) =>
        Execute(value is null
            ? "DELETE FROM settings WHERE key = $key"
            : "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
            ("$key", key), ("$value", value));

    public bool ExcludeVideos => GetSetting("exclude_videos") == "1";

    public int LivePhotoCount(string catalogPath) => throw new NotImplementedException("Back up now: the catalog");
    public int OutboxCount() => throw new NotImplementedException("Back up now: the catalog");

    public IEnumerable<string> CatalogRoots(string catalogPath) => throw new NotImplementedException("Back up now: the photo files");
    public (int Uploaded, int Previews, int Total, int Cloud) FileCounts(string catalogPath) => throw new NotImplementedException("Back up now: the photo files");
    public int SkippedVideos(string catalogPath) => throw new NotImplementedException("Back up now: the photo files");
    public IReadOnlyList<FileWork> PendingFiles(string catalogPath, bool originals = true, bool renditions = true, int limit = 200,
        bool manifestAware = false, bool includeDone = false, bool includeDeleted = false, bool includeVideos = false) =>
        throw new NotImplementedException("Back up now: the photo files");
    public IReadOnlyList<HashWork> PendingManifest(string catalogPath, int limit) => throw new NotImplementedException("Back up now: the photo files");
    public void UpdateFile(string catalogPath, string uuid, bool? originalDone = null, string? sha256 = null, Guid? uploadId = null,
        string? error = null, bool clearUpload = false) => throw new NotImplementedException("Back up now: the photo files");
    public void RecordRendition(string catalogPath, string uuid, RenditionSource? source, double? editTime, double touchTime) =>
        throw new NotImplementedException("Back up now: the photo files");
    public void RecordManifest(string catalogPath, string uuid, string sha256, ManifestStatus status) => throw new NotImplementedException("Back up now: the photo files");

    public FolderSource GetFolderSource(string root) => throw new NotImplementedException("Folder backup");
    public void SaveFolderSource(string root, Guid? sourceId, bool paused, string? reason = null) => throw new NotImplementedException("Folder backup");
    public (int Done, int Queued) FolderCounts(string root) => throw new NotImplementedException("Folder backup");

    public void Dispose()
    {
        using (_lock.EnterScope()) _db.Dispose();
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
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>A photo's file with what the uploads know about it.</summary>
    public sealed record FileWork(string Uuid, string LocalPath, long? Size, bool OriginalDone, string? Sha256, string? ManifestSha,
        string? ManifestStatus, bool NeedsRendition, double TouchTime, RenditionSource? RenditionSource, double? RenditionEditTime,
        long ImageId, string? Orientation, string FileFormat, Guid? UploadId);

    /// <summary>A photo's file waiting for the manifest: its place under its root and its hash, once known.</summary>
    public sealed record HashWork(string Uuid, string LocalPath, string? RootPath, string? RelPath, long Size, string? Sha256, string? ManifestSha);

    /// <summary>A backup folder's source on the service, its pause and its last full scan.</summary>
    public sealed record FolderSource(Guid? SourceId, string? PausedReason, DateTimeOffset? LastFullScan);
}
