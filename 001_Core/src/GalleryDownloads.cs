namespace com.dalderix.Core;

/// What a public gallery is letting its visitors DO with the photos it
/// shows, set per gallery.
public enum GalleryDownloads
{
    /// Nothing — a lookbook. A visitor can see the work and do nothing
    /// with it.
    Off,

    /// The medium renditions (what the page itself shows) and the generated
    /// ZIPs of them.
    Web,

    /// Full size too.
    Full,

    /// Full size plus the original files.
    FullAndOriginals,
}
