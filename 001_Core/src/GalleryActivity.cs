/*
 * Immutable records summarizing a gallery's activity: view and download counts with last
 * timestamps, per-visitor photo lists and recent events.
 */
namespace com.dalderix.Core;

public sealed record GalleryEventInfo( GalleryEventKind Kind, DateTimeOffset At, string VisitorName, string FileName, int Count );

public sealed record GalleryFavoriteList(
    Guid VisitorId, string Name, string Email, DateTimeOffset? LastSeenAt, IReadOnlyList<GalleryOwnerPhoto> Photos );

public sealed record GalleryActivity(
    int Views, DateTimeOffset? LastViewedAt, int Downloads, int ZipDownloads, DateTimeOffset? LastDownloadAt,
    IReadOnlyList<GalleryFavoriteList> Favorites, IReadOnlyList<GalleryEventInfo> Recent )
{
    /// <summary>
    /// Starts as an empty array, so it is non-null when left unset.
    /// </summary>
    public IReadOnlyList<string> OptedOut { get; init; } = Array.Empty<string>();
}
