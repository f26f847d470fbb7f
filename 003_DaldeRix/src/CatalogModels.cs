using com.dalderix.Core;

namespace com.dalderix.Catalog;

/// <summary>What a catalog is, in a few figures.</summary>
public sealed record CatalogInfo(string? StoreProviderId, string? DbVersion, int TotalPhotos, double? MaxTouchTime);

/// <summary>The photos changed since a touch time, and the newest touch time seen (the next cursor).</summary>
public sealed record CatalogChanges(IReadOnlyList<PhotoRecord> Photos, double? MaxTouchTime);

/// <summary>Where a photo's file is on disk, and what the uploads need to know about it.</summary>
public sealed record PhotoFileLocation(string AbsolutePath, string? FileFormat, bool IsVirtualCopy, long ImageId,
    double TouchTime, string? Orientation)
{
    /// <summary>
    /// Stored without a trailing separator; empty unless set by the reader.
    /// </summary>
    public string RootPath { get; init; } = "";
    /// <summary>The path below <see cref="RootPath"/>, with forward slashes.</summary>
    public string RelPath { get; init; } = "";
    public DateTimeOffset? CaptureTime { get; init; }
    /// <summary>
    /// Null when the catalog has no develop-settings table, as opposed to false for an unedited
    /// photo.
    /// </summary>
    public bool? Edited { get; init; }
    public long RootFolderLocalId { get; init; }
    public long FileLocalId { get; init; }
}
