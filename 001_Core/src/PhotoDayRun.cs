namespace com.dalderix.Core;

/// <summary>
/// One run of a photo list sharing the same captured calendar day, used to
/// drop a date-header divider at each boundary.
/// </summary>
public sealed record PhotoDayRun(DateOnly? Day, int Count);
