/*
 * Holds a snapshot of the agent's state in init-only properties, so changing the status means
 * building a new record, for example with a with expression.
 */
using com.dalderix.Catalog;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's live status.
/// </summary>
public sealed record AgentStatus
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate folders without a null
    /// check.
    /// </summary>
    public IReadOnlyList<FolderStatus> Folders { get; init; } = [];
    public string? CatalogPath { get; init; }
    public bool PluginLive { get; init; }
    public LightroomState? Lightroom { get; init; }
    /// <summary>
    /// Left unset, this takes the type's default value, as does Problem.
    /// </summary>
    public SyncActivity Activity { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public SyncReport? LastReport { get; init; }
    public string? LastError { get; init; }
    public int PhotosSynced { get; init; }
    public int PendingBatches { get; init; }
    public bool UploadsEnabled { get; init; }
    /// <summary>
    /// Four counts packed into one named tuple; unset, all four are zero.
    /// </summary>
    public (int Uploaded, int Previews, int Total, int Cloud) Files { get; init; }
    public BackupStatus? Server { get; init; }
    public ProblemKind Problem { get; init; }
    public int VideosSkipped { get; init; }
    public QuotaFull? Quota { get; init; }
}

/// <summary>One backup folder as the settings page lists it: Protected of Known files backed up.</summary>
public sealed record FolderStatus(string Root, int Protected, int Known, DateTimeOffset? LastFullScan, string? Paused,
    string? Error, bool Watching);
