using com.dalderix.Catalog;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's live status.
/// </summary>
public sealed record AgentStatus
{
    public IReadOnlyList<FolderStatus> Folders { get; init; } = [];
    public required string CatalogPath { get; init; }
    public bool PluginLive { get; init; }
    public LightroomState Lightroom { get; init; }
    public SyncActivity Activity { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public SyncReport? LastReport { get; init; }
    public string? LastError { get; init; }
    public int PhotosSynced { get; init; }
    public int PendingBatches { get; init; }
    public bool UploadsEnabled { get; init; }
    public (int Assets, int Found, int Wanted, int Cached) Files { get; init; }
    public BackupStatus? Server { get; init; }
    public ProblemKind Problem { get; init; }
    public int VideosSkipped { get; init; }
    public QuotaFull? Quota { get; init; }
}
