namespace com.dalderix.Core;

/// How often a photographer wants to hear about proofs coming in.
///
/// Network API — do not reorder.
public enum NotifyMode
{
    /// <summary>
    /// Values are 0, 1 and 2 by position, so reordering changes their wire meaning.
    /// </summary>
    Now,
    Summary,
    Off,
}

public sealed record NotificationSettings(NotifyMode Mode);

public sealed record SaveNotificationSettingsRequest(NotifyMode Mode);
