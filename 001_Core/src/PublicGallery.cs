/*
 * Records for gallery data: requests to set a gallery password or branding, owner-side photo
 * entries, download archive details, and the public view of a gallery with its branding, download,
 * favorites, comment and store settings. They hold no logic of their own.
 */
namespace com.dalderix.Core;

// ---------------------------------------------------------------------------
// Rejestr galerii (koperta web) — widok właściciela i publiczny widok.
// ---------------------------------------------------------------------------

public sealed record GalleryZipInfo(string GalleryTitle, string GallerySlug, int Photos,
    IReadOnlyList<long> Parts, DateTimeOffset ExpiresAt);

public sealed record SetGalleryPasswordRequest(string Password);

/// <summary>Branding galerii: nazwa studia, kolor akcentu i tryb ciemny.</summary>
public sealed record UpdateBrandingRequest(string? StudioName, string? AccentColor, bool Dark);

public sealed record GalleryOwnerPhoto(Guid CatalogId, string Uuid, string FileName, string Version);

/// <summary>
/// Public branding adds logo fields (HasLogo, LogoVersion) that UpdateBrandingRequest does not
/// carry.
/// </summary>
public sealed record PublicBranding(string? StudioName, string? AccentColor, bool Dark,
    bool HasLogo, string? LogoVersion);

public sealed record PublicGallery
{
    public PublicGalleryStatus Status { get; init; }
    /// <summary>
    /// Title and Branding are required, so every object initializer must set them or the code will
    /// not compile.
    /// </summary>
    public required string Title { get; init; }
    public required PublicBranding Branding { get; init; }
    public bool Downloads { get; init; }
    public GalleryDownloads DownloadMode { get; init; }
    public bool DownloadPin { get; init; }
    public bool AskWhoDownloads { get; init; }
    public bool Favorites { get; init; }
    public string? CoverUuid { get; init; }
    /// <summary>
    /// Sections and Lists default to empty arrays, so a gallery built without them exposes empty
    /// collections instead of null.
    /// </summary>
    public IReadOnlyList<PublicGallerySection> Sections { get; init; } = Array.Empty<PublicGallerySection>();
    public IReadOnlyList<GalleryListInfo> Lists { get; init; } = Array.Empty<GalleryListInfo>();
    /// <summary>Czy galeria ma włączone komentarze.</summary>
    public bool Comments { get; init; }
    /// <summary>Sklep galerii, jeśli jest.</summary>
    public PublicStore? Store { get; init; }
}
