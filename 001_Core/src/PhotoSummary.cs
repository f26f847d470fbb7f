using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// <summary>
/// One asset row as the server returns it at <c>GET /api/catalogs/{cid}/photos</c>.
/// </summary>
public sealed record PhotoSummary
{
    public required Guid CatalogId { get; init; }

    /// <summary>
    /// The uuid is scoped to its catalog, so a photo is identified by CatalogId and Uuid together,
    /// as PhotoKey does.
    /// </summary>
    public required string Uuid { get; init; }

    /// <summary>
    /// Text fields default to empty strings so readers need no null checks when the server omits
    /// them.
    /// </summary>
    public string FileName { get; init; } = "";

    public string CopyName { get; init; } = "";

    public string FolderPath { get; init; } = "";

    public string RootFolderName { get; init; } = "";

    public DateTimeOffset? CaptureTime { get; init; }

    /// <summary>0 means "unrated"; null means no rating was sent.</summary>
    public int? Rating { get; init; }

    /// <summary>-1 reject / 0 unflagged / 1 pick.</summary>
    public int Pick { get; init; }

    public string? ColorLabel { get; init; }

    public string? CameraModel { get; init; }

    public string? Lens { get; init; }

    /// <summary>
    /// List fields default to empty arrays when absent, so an untagged photo reads as no keywords
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> People { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Collections { get; init; } = Array.Empty<string>();

    /// <summary>True when an original has been stored for this photo.</summary>
    public bool HasOriginal { get; init; }

    public bool HasRendition { get; init; }

    /// <summary>
    /// Nullable, unlike HasOriginal and HasRendition, so an unknown edit state stays distinct from
    /// false.
    /// </summary>
    public bool? Edited { get; init; }

    public IReadOnlyList<string> AiKeywords { get; init; } = Array.Empty<string>();

    public string? AiCaption { get; init; }

    /// <summary>Where the renditions for this row come from
    /// (see <see cref="global::com.dalderix.Core.RenditionSource"/>).</summary>
    public RenditionSource? RenditionSource { get; init; }

    /// <summary>
    /// Not nullable, so a row that lacks this value keeps default(DateTimeOffset) rather than null.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Null for photos that are not soft-deleted.</summary>
    public DateTimeOffset? DeletedAt { get; init; }
}

/// <summary>A page of soft-deleted photos, together with the number of days
/// (<paramref name="KeepDays"/>) the trash keeps them.</summary>
public sealed record DeletedPhotosPage(
    IReadOnlyList<PhotoSummary> Items,
    int Total,
    int Page,
    int PageSize,
    int KeepDays);

/// <summary>One <c>{ catalogId, uuid }</c> ref: the photo's uuid paired
/// with the catalog it's scoped to.</summary>
public sealed record PhotoKey(Guid CatalogId, string Uuid);

/// <summary><c>POST /api/photos/restore</c>'s request. <paramref name="All"/>
/// asks to restore everything currently in the trash rather than only
/// <paramref name="Photos"/>.</summary>
public sealed record RestorePhotosRequest(
    IReadOnlyList<PhotoKey> Photos,
    bool All = false);

/// <summary><c>POST /api/photos/restore</c>'s response: how many rows were
/// actually restored.</summary>
public sealed record RestorePhotosResult(int Restored);
