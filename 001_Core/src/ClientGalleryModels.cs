using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// <summary>One moment a scheduled send is expected to run, the projected first
/// leg of its plan. Later legs re-read mail policy and proof rules when they
/// actually run, so a later change there shows up in that leg's recorded
/// activity rather than in this projection.</summary>
public sealed record ScheduledGallerySend(DateTimeOffset At, int Addresses);

/// <summary>
/// A collection in a catalog that has no gallery yet, offered when publishing.
/// Collections that already have a gallery are deliberately never offered:
/// <c>gallery_collection_set</c> enforces one gallery per (catalog,
/// collection) and a gallery cannot be re-pointed or deleted through the
/// normal surface (design-notes, publish recoverability), so offering one
/// would only manufacture self-evident conflicts on submit.
/// </summary>
public sealed record GalleryCollectionChoice(
    Guid CatalogId,
    string CatalogName,
    string Path,
    bool IsSet,
    int PhotoCount,
    /// <summary>Present whenever a gallery already targets this (catalog,
    /// collection), even though such collections are never offered for
    /// creation: the transfer panel needs it to add a song or bonus download
    /// to the gallery a collection already presents as.</summary>
    Guid? GalleryId = null);

/// <summary>
/// The studio's branding as the hosted service presents it to clients, for
/// `Gallery/GalleriesOverview`: the same studio name, accent color, and logo
/// the Web UI shows, read from the same catalog so the two cannot drift.
/// </summary>
public sealed record GalleryBrandingInfo(
    string? StudioName,
    string? AccentColor,
    bool Dark,
    bool HasLogo,
    /// <summary>The fingerprint a logo's bytes travel under on the wire, so a
    /// replaced logo is distinguishable from an unchanged one.</summary>
    string LogoVersion);

/// <summary>
/// `Gallery/GalleriesOverview`: the client-gallery view of the studio, whole
/// and joined server-side so a client never computes portal state from
/// fragmentary reads.
/// </summary>
public sealed record GalleriesOverview(
    IReadOnlyList<GalleryInfo> Galleries,
    IReadOnlyList<GalleryCollectionChoice> Collections,
    GalleryBrandingInfo Branding);

/// <summary>
/// `Gallery/Create`, given only the two coordinates a collection already has
/// and nothing the operator still has to spell out: the gallery's name, paths,
/// and the collection's identity are all derived server-side. A free-text
/// collection path proved the wrong surface entirely, because every wrinkle of
/// the collection tree (case, a trailing slash, mistaking an unknown for an
/// already-presenting gallery) had to be lived through by every caller instead
/// of being converted once and correctly.
/// </summary>
public sealed record CreateGalleryRequest(Guid CatalogId, string CollectionPath);
