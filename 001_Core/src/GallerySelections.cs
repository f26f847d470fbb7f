namespace com.dalderix.Core;

// ─────────────────────────────────────────── Gallery

/// <summary>One visitor's selection on one list, with its timeline and the photos picked.</summary>
public sealed record GallerySelectionInfo(
    Guid VisitorId,
    string Name,
    string? Email,
    Guid ListId,
    string? ListName,
    int? Max,
    int? Min,
    DateTimeOffset? SentAt,
    DateTimeOffset? ReopenedAt,
    DateTimeOffset? InLightroomAt,
    int MissingInCatalog,
    IReadOnlyList<GalleryOwnerPhoto> Photos);

/// <summary>One comment thread on a single photo.</summary>
public sealed record GalleryCommentThread(
    Guid VisitorId,
    string Name,
    string Uuid,
    string FileName,
    IReadOnlyList<GalleryCommentInfo> Comments);

/// <summary>Combined selections + comment threads, as one round-trip.</summary>
public sealed record GallerySelections(
    IReadOnlyList<GallerySelectionInfo> Selections,
    IReadOnlyList<GalleryCommentThread> Comments);

/// <summary>Owner-side comment send leg.</summary>
public sealed record GalleryPickComment(string Uuid, string Text);

/// <summary>One list slot for the set-lists request.</summary>
public sealed record GalleryListEdit(Guid? Id, string Name, int? Max, int? Min);

/// <summary>Whole-book replace: the entire list set in one request.</summary>
public sealed record SetGalleryListsRequest(IReadOnlyList<GalleryListEdit> Lists);
