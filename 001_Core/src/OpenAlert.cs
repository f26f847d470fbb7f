namespace com.dalderix.Core;

/// <summary>An open (unresolved) health alert and when it was raised.</summary>
public sealed record OpenAlert(string Message, DateTimeOffset Since);
