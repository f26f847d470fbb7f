/*
 * Holds recipients and a message; SendAt is optional and defaults to null.
 */
namespace com.dalderix.Core;

public sealed record SendGalleryRequest(
    IReadOnlyList<string> To,
    string Message,
    DateTimeOffset? SendAt = null );
