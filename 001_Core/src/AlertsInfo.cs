namespace com.dalderix.Core;

/// <summary>Open health alerts, and until when alerts are muted (null when they are not).</summary>
public sealed record AlertsInfo(DateTimeOffset? AwayUntil, IReadOnlyList<OpenAlert> Open);
