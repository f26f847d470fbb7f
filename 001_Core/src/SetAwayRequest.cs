namespace com.dalderix.Core;

/// <summary>Asks to mute health alerts until the given day, or to re-enable them
/// when Until is null.</summary>
public sealed record SetAwayRequest(DateOnly? Until);
