namespace com.dalderix.Core;

/// Adobe's color labels. Network API — do not reorder.
public enum ColorLabel
{
    /// <summary>
    /// default(ColorLabel) is Red, not None; None sits last at 5.
    /// </summary>
    Red,
    Yellow,
    Green,
    Blue,
    Purple,
    None,
}
