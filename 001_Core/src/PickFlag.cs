namespace com.dalderix.Core;

/// Lightroom's three flag values (<c>getPickStatus</c>).
///
/// <para>
/// Network API — do not reorder; the values are how the plugin's flag rows
/// spell the flag, and a renumbering would read every client's Picked photo
/// as something else.
/// </para>
public enum PickFlag
{
    /// <summary>
    /// Picked is 0, so a default PickFlag reads Picked, not Unflagged.
    /// </summary>
    Picked = 0,
    Unflagged = 1,
    Rejected = 2,
}
