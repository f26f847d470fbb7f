namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's state in one SQLite file: settings, catalogs, photos, the outbox, files and folder sources.
/// </summary>
public sealed class AgentStateStore
{
    public AgentStateStore(string databasePath) => throw new NotImplementedException("Pairing, the agent's state store, the stand-in service and the example");

    public string? GetSetting(string key) => throw new NotImplementedException("Pairing, the agent's state store, the stand-in service and the example");
    public void SetSetting(string key, string? value) => throw new NotImplementedException("Pairing, the agent's state store, the stand-in service and the example");
    public bool ExcludeVideos => throw new NotImplementedException("Pairing, the agent's state store, the stand-in service and the example");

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

    /// <summary>A photo's file with what the uploads know about it.</summary>
    public sealed record FileWork(string Uuid, string LocalPath, long? Size, bool OriginalDone, string? Sha256, string? ManifestSha,
        string? ManifestStatus, bool NeedsRendition, double TouchTime, RenditionSource? RenditionSource, double? RenditionEditTime,
        long ImageId, string? Orientation, string FileFormat, Guid? UploadId);

    /// <summary>A photo's file waiting for the manifest: its place under its root and its hash, once known.</summary>
    public sealed record HashWork(string Uuid, string LocalPath, string? RootPath, string? RelPath, long Size, string? Sha256, string? ManifestSha);

    /// <summary>A backup folder's source on the service, its pause and its last full scan.</summary>
    public sealed record FolderSource(Guid? SourceId, string? PausedReason, DateTimeOffset? LastFullScan);
}
