namespace com.dalderix.Core;

/// How a gallery lists its photos. Shared between the gallery handler (which
/// applies it) and the manage page (which renders its options) — the API
/// names below are the photographer's stored setting, so they must not drift.
public enum GallerySort
{
    /// Capture date, oldest first — the shoot in order.
    CaptureTime = 0,

    /// Capture date, newest first.
    CaptureTimeNewest = 1,

    /// File name, A to Z.
    FileName = 2,
}
