/*
 * Immutable records holding one gallery pick change and a page of such changes.
 */
namespace com.dalderix.Core;

/// <summary>
/// Record equality compares the Uuids and Comments lists by reference, not by their contents.
/// </summary>
public sealed record GalleryPickChange(long Id, Guid CatalogId, Guid GalleryId, string GalleryTitle, Guid ListId,
    string List, string VisitorName, IReadOnlyList<string> Uuids,
    IReadOnlyList<GalleryPickComment> Comments, string Label, DateTimeOffset SentAt);

public sealed record GalleryPickChangesPage(IReadOnlyList<GalleryPickChange> Changes, string Next, bool More);
