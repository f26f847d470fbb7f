namespace com.dalderix.Core;

/// What a minimum-rating facet filter means by its number.
public enum RatingOp
{
    /// <summary>
    /// Zero value; a filter of 3 keeps ratings 3 and up.
    /// </summary>
    AtLeast = 0,
    Exactly = 1,
    AtMost = 2,
}
