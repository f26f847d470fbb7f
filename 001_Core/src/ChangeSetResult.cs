/*
 * Records one batch's outcome: counts of upserted, patched, deleted and skipped items, plus a
 * replay flag.
 */
namespace com.dalderix.Core;

public sealed record ChangeSetResult(
    Guid BatchId,
    int Upserted,
    int Patched,
    int Deleted,
    int Skipped,
    bool Replayed);
