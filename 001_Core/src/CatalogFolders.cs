namespace com.dalderix.Core;

/// <summary>Paged slice of a result set.</summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);

/// <summary>A catalog's folders and collections, shaped for a navigation tree.</summary>
public sealed record CatalogFolders(
    Guid CatalogId,
    string Name,
    IReadOnlyList<FolderNode> Folders,
    IReadOnlyList<CollectionNode> Collections);

/// <summary>
/// Folders are contributing directories, so one physical folder can surface twice when it spans libraries;
/// the Root shows which library a row belongs to.
/// </summary>
public sealed record FolderNode(string Root, string Path, string Name, int Count);

/// <summary>Collections and sets; ancestors carry their own zero count so the tree shows the path.</summary>
public sealed record CollectionNode(string Path, string Name, bool IsSet, int Count);

/// <summary>Everything the public single-photo page needs; no rating, no location.</summary>
public sealed record PublicPhotoView
{
    /// <summary>
    /// Uuid is required, so every object initializer must set it or the code does not compile.
    /// </summary>
    public required string Uuid { get; init; }
    /// <summary>
    /// Until set at init, Title, Caption, CameraModel and Lens hold null; the null-forgiving
    /// default only silences the nullable warning.
    /// </summary>
    public string Title { get; init; } = null!;
    public string Caption { get; init; } = null!;
    public DateTimeOffset? CaptureTime { get; init; }
    /// <summary>
    /// Defaults to an empty list, so unset keywords read as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = [];
    public string CameraModel { get; init; } = null!;
    public string Lens { get; init; } = null!;
    /// <summary>Whether the shared rendition exists, so the page can decide what to show.</summary>
    public bool HasRendition { get; init; }
}

public sealed record StartUploadRequest(string Uuid, string FileName, long Length, string Sha256);
