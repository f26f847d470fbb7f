/*
 * Two immutable value records: the sync position kept for one catalog path, and one identified
 * batch of metadata changes carrying an optional cursor value.
 */
namespace com.dalderix.Agent.Core;

public sealed record CatalogSyncState(
    string CatalogPath,
    Guid? ServerCatalogId,
    string? LocalCatalogId,
    double? Cursor,
    DateTimeOffset? LastSyncAt,
    string? FileStamp);

public sealed record OutboxItem(
    Guid BatchId,
    string CatalogPath,
    com.dalderix.Core.MetadataChangeSet ChangeSet,
    double? CursorAfter);
