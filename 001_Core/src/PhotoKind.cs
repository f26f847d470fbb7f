namespace com.dalderix.Core;

/// What kind of frame one photo is.
///
/// <para>
/// Network API — do not reorder. Stored as ints; a new kind gets a new
/// number, never a renumbering of these three.
/// </para>
public enum PhotoKind
{
    /// <summary>
    /// Explicit numbers pin the stored ints; reordering these lines alone changes nothing.
    /// </summary>
    Original = 0,
    VirtualCopy = 1,
    Video = 2,
}
