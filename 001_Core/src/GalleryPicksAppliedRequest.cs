/*
 * Immutable record carrying an Id, a send time and a Missing count.
 */
namespace com.dalderix.Core;

public sealed record GalleryPicksAppliedRequest(long Id, DateTimeOffset SentAt, int Missing);
