namespace com.dalderix.Core;

/// The way the grid is sorted. Stored as a number, so the order here must never
/// change — a new way to sort goes at the END.
public enum PhotoSort
{
    /// <summary>
    /// Explicit values follow declaration order; the next sort takes 5.
    /// </summary>
    CaptureTime = 0,
    Rating = 1,
    FileName = 2,
    Added = 3,
    EditTime = 4,
}
