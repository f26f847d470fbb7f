namespace com.dalderix.Core;

/// <summary>
/// Lightroom stores editTime as seconds since the Cocoa reference date.
/// </summary>
public static class LrTime
{
    public static readonly DateTimeOffset ReferenceDate = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// 86400 gives one day after ReferenceDate; negative values land before it.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(double secondsSince2001) => ReferenceDate.AddSeconds(secondsSince2001);

    public static double FromDateTimeOffset(DateTimeOffset value) => (value - ReferenceDate).TotalSeconds;
}
