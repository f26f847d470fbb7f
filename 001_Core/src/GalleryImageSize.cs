namespace com.dalderix.Core;

/// Which rendition a gallery image URL serves.
public enum GalleryImageSize
{
    /// ~1200px on the long side — the photo grid, retina-sharp on a laptop.
    Grid = 0,

    /// 2048px — the public viewer and mobile pinch zoom.
    Large = 1,
}
