namespace com.dalderix.Core;

/// What a one-time delivery product delivers.
///
/// Separate from <see cref="Plans"/> on purpose — see
/// <c>docs/dalderix/PRODUCTS.md</c>. A plan is a subscription to
/// something ongoing; a product is someone's money in exchange for one
/// thing, once, and it being paid is what grants it.
///
/// The number is stored (<c>library_products.product</c>) — a new kind gets
/// a new number, the ones already issued never mean something else.
public enum ProductKind
{
    /// Digital download, web size, per photo in a gallery.
    DigitalWeb,

    /// Digital download, full size, per photo in a gallery.
    DigitalFull,

    /// Unlimited full-size downloads from the photographer's gallery.
    GalleryFull,

    /// A printed copy delivered.
    Print,
}
