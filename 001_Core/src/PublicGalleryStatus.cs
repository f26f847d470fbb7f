namespace com.dalderix.Core;

/// Whether a client may open a public gallery right now.
public enum PublicGalleryStatus
{
    /// <summary>
    /// Only Open lets the gallery itself render; it is also the zero value.
    /// </summary>
    Open,

    /// A password is set and this request carried none, or the wrong one — the
    /// page shows the password form, not the gallery.
    NeedsPassword,

    /// Past its expiry date — the page says the gallery has closed, with a way
    /// to ask the person who sent it.
    Expired,
}
