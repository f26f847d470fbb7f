namespace com.dalderix.Core;

/// The request headers both sides of the wire agree on.
///
/// These were string literals in each project separately; the day one of
/// them drifted, every request died with a 401 and nothing in the log said
/// why.
public static class ApiHeaders
{
    /// The photographer's long-lived library key, and the header it travels
    /// in. <see cref="LegacyDeviceKey"/> is the older name for it.
    public const string DeviceKey = "X-DaldeRix-Device-Key";
    /// <summary>
    /// Older header name for the same key, kept so requests that still send it can be matched;
    /// renaming it cuts those clients off.
    /// </summary>
    public const string LegacyDeviceKey = "X-LrSync-Device-Key";

    /// The photographer's operator key — account creation, invites, and the
    /// cross-library gallery listing. <see cref="LegacyOperatorKey"/> is the
    /// older name for it.
    public const string OperatorKey = "X-DaldeRix-Operator-Key";
    /// <summary>
    /// Same pairing as the device key: the older operator-key header name, kept alongside the
    /// current one.
    /// </summary>
    public const string LegacyOperatorKey = "X-LrSync-Operator-Key";

    /// A gallery's access token.
    public const string GalleryToken = "X-DaldeRix-Gallery-Token";

    /// A public gallery's returning-visitor marker.
    public const string GalleryVisitor = "X-DaldeRix-Gallery-Visitor";

    /// The private-gallery password.
    public const string GalleryPin = "X-DaldeRix-Gallery-Pin";

    /// Marks a request relayed by the photographer's website.
    public const string Site = "X-DaldeRix-Site";

    /// Marks a direct transfer request.
    public const string Direct = "X-DaldeRix-Direct";
}
