/*
 * Holds a token, name and favorites; Lists defaults to null when omitted.
 */
namespace com.dalderix.Core;

public sealed record GalleryVisitorResponse(
    string Token,
    string Name,
    IReadOnlyList<string> Favorites,
    IReadOnlyList<VisitorList>? Lists = null );
