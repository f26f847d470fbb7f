namespace com.dalderix.Core;

/// <summary>
/// One batch = one ordered list of changes from a single source, identified
/// by its own BatchId.
/// </summary>
public sealed record MetadataChangeSet
{
    public required Guid BatchId { get; init; }
    public required Guid CatalogId { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's default (zero) value.
    /// </summary>
    public ChangeSource Source { get; init; }
    /// <summary>
    /// Lists default to empty rather than null, so an unset list means no changes of that kind.
    /// </summary>
    public IReadOnlyList<PhotoRecord> Upserts { get; init; } = Array.Empty<PhotoRecord>();
    public IReadOnlyList<PhotoPatch> Patches { get; init; } = Array.Empty<PhotoPatch>();
    public IReadOnlyList<string> Deletes { get; init; } = Array.Empty<string>();
}
