using com.dalderix.Catalog;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace com.dalderix.Agent.Core;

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
        _state = state; _keys = keys; _detector = detector; _log = log ?? NullLogger<SyncEngine>.Instance;
        Api = api; Options = options;
        // The stored key goes on the client before anything else is asked of it, so a restarted agent's
        // first request, whichever it is, already carries it.
        _keyLoaded = LoadKeyAsync();
    }

    private readonly Task _keyLoaded;

    private async Task LoadKeyAsync()
    {
        if (string.IsNullOrEmpty(Api.DeviceKey) && await _keys.GetAsync() is { Length: > 0 } key) Api.DeviceKey = key;
    }

    /// <summary>The device key on the client, loaded again if the computer was connected since; none is
    /// <see cref="NotConnectedException"/>.</summary>
    private async Task RequireKeyAsync()
    {
        await _keyLoaded;
        if (string.IsNullOrEmpty(Api.DeviceKey)) await LoadKeyAsync();
        if (string.IsNullOrEmpty(Api.DeviceKey)) throw new NotConnectedException();
    }

    public DaldeRixApiClient Api { get; }
    public UploadQuota Quota { get; } = new();
    public SyncEngineOptions Options { get; }

    public async Task<SyncReport> SyncOnceAsync(string catalogPath, IProgress<string>? progress = null, bool forceFullScan = false,
        CancellationToken ct = default)
    {
        await RequireKeyAsync();
        throw new NotImplementedException("Back up now: the catalog");
    }
    public Task<BackupStatus?> GetBackupStatusAsync(string catalogPath, CancellationToken ct = default) =>
        throw new NotImplementedException("Back up now: the catalog");
    public Task PushPluginPatchesAsync(string catalogPath, IReadOnlyList<PhotoPatch> patches, CancellationToken ct = default) =>
        throw new NotImplementedException("Lightroom plug-in bridge");
    public Task<bool> UploadPluginRenditionAsync(string catalogPath, string uuid, double editTime, byte[] jpeg,
        CancellationToken ct = default) => throw new NotImplementedException("Lightroom plug-in bridge");
    public Task<bool> UploadGalleryExportAsync(string catalogPath, string uuid, double editTime, string filePath, string? size,
        double? duration, CancellationToken ct = default) => throw new NotImplementedException("Lightroom plug-in bridge");
    public Task<GalleryExportsWanted?> GetWantedGalleryExportsAsync(string catalogPath, CancellationToken ct = default) =>
        throw new NotImplementedException("Lightroom plug-in bridge");
    public Task<DiagnosticsReceipt> SendDiagnosticsAsync(Stream zip, string? note, CancellationToken ct = default) =>
        throw new NotImplementedException("Send diagnostics and the log file");
}
