/*
 * Immutable records carry public gallery data: sections of photos, a password unlock exchange that
 * returns a token, the exports a client wants, and the metadata for uploading one export.
 */
using System.Collections.Generic;

namespace com.dalderix.Core;

public sealed record PublicGallerySection(
    string Name,
    IReadOnlyList<PublicGalleryPhoto> Photos);

public sealed record PublicGalleryPhoto(
    string Uuid,
    string V,
    string Title,
    string Caption,
    bool Full = false);

public sealed record UnlockGalleryRequest(string Password);

public sealed record UnlockGalleryResponse(string Token);

/// <summary>
/// Full and Videos are null, not empty, when they are omitted, so code that reads them needs a null
/// check before iterating.
/// </summary>
public sealed record GalleryExportsWanted(
    int LongEdge,
    IReadOnlyList<string> Uuids,
    IReadOnlyList<FullExportWanted>? Full = null,
    IReadOnlyList<VideoExportWanted>? Videos = null);

public sealed record FullExportWanted(string Uuid, string? Sharpen = null);

public sealed record VideoExportWanted(string Uuid, bool Full = false);

public sealed record GalleryExportUploadRequest(
    string Size,
    double EditTime,
    long Length,
    string Sha256,
    double? DurationSeconds = null);
