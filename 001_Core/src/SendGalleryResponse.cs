namespace com.dalderix.Core;

/// <summary>
/// Body of a successful POST /v1/send/[id]. 200 — an idempotent
/// re-send of an already-sent gallery reports Sent 0 rather than
/// failing (the server returns the send already made).
/// </summary>
public sealed record SendGalleryResponse(int Sent);
