namespace com.dalderix.Agent.Core;

/// <summary>Tunables for a sync pass (batching, file-sync caps, bandwidth).</summary>
public sealed class SyncEngineOptions
{
    public int BatchSize { get; set; } = 500;
    public string DeviceName { get; set; } = Environment.MachineName;
    /// <summary>
    /// Windows and Mac Catalyst get fixed names; any other OS reports its PlatformID name, such as
    /// "Unix".
    /// </summary>
    public string Platform { get; set; } =
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacCatalyst() ? "maccatalyst"
        : Environment.OSVersion.Platform.ToString();
    /// <summary>
    /// Falls back to "0.0" when the assembly carries no version.
    /// </summary>
    public string AgentVersion { get; set; } =
        typeof(SyncEngine).Assembly.GetName().Version?.ToString() ?? "0.0";

    /// <summary>Rotating local snapshots before syncing. Off until a caller opts and supplies a directory.</summary>
    public bool BackupCatalog { get; set; }
    public string? PendingBackupDirectory { get; set; }

    public string? SnapshotDirectory { get; set; }
    public bool UploadOriginals { get; set; }
    public bool UploadRenditions { get; set; }
    /// <summary>Only this folder + subfolders use the file tier.</summary>
    public string? OnlyUnderFolder { get; set; }
    /// <summary>Hard cap on how many files one pass tries to make uploadable.</summary>
    public int MaxFilesPerSync { get; set; } = 200;
    /// <summary>Wall-clock budget for manifest + negotiate; the rest resumes next pass.</summary>
    public TimeSpan ManifestBudget { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>Batch size for manifest + negotiate.</summary>
    public int ManifestBatch { get; set; } = 500;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, i.e. 8 MiB per chunk.
    /// </summary>
    public int UploadChunkSize { get; set; } = 8 * 1024 * 1024;
    /// <summary>
    /// Get-only: one limiter per options instance.
    /// </summary>
    public BandwidthLimiter Limiter { get; } = new();
    public TimeSpan CatalogBackupInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Injectable clock that defaults to the current UTC time.
    /// </summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
}
