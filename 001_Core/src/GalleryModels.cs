namespace com.dalderix.Core;

/// <summary>Create, rename or reconfigure a gallery.</summary>
public sealed record UpdateGalleryRequest(
    string Title,
    string? CoverUuid,
    GallerySort Sort,
    bool Enabled,
    DateOnly? ExpiresOn,
    bool Downloads,
    WatermarkMode Watermark,
    string? WatermarkText,
    bool Favorites = true,
    bool Comments = true,
    bool PicksToLightroom = true,
    string? PickLabel = null,
    bool CommentsToLightroom = false,
    GalleryDownloads? DownloadMode = null,
    string? FullSharpen = null,
    bool AskWhoDownloads = true,
    bool ExpiryReminders = true,
    bool FavoritesReminders = false,
    bool OnStudioPage = false);

/// <summary><c>PUT /api/galleries/{id}/download-pin</c>. An empty/null Pin clears it.</summary>
public sealed record SetDownloadPinRequest(string? Pin);

/// <summary><c>POST /api/public/g/{id}/pin</c> — guest entering the PIN.</summary>
public sealed record DownloadPinRequest(string Pin);

/// <summary>The unlock token to pass where the PIN otherwise would go.</summary>
public sealed record DownloadPinResponse(string Token);

/// <summary>
/// <c>POST /api/galleries/{id}/full-zip</c> — the gallery's "originals" archive.
/// <see cref="List"/> scopes it to one picture list, null for the whole gallery.
/// </summary>
public sealed record FullZipRequest(Guid? List, bool ReadyOnly = false);

/// <summary>What a stage pass produced/found — the button's count and status line.</summary>
public sealed record FullZipResponse(string Status, int Photos, int Ready, long Bytes, int Parts);
