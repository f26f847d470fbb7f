namespace com.dalderix.Core;

/// <summary>
/// Implicit values Open 0, Used 1, Withdrawn 2, Expired 3; add new states after Expired.
/// </summary>
public enum SignupInviteStatus
{
    Open,
    Used,
    Withdrawn,
    /// Aged past its accept-by date. Distinct from <see cref="Withdrawn"/>.
    /// Kept here so an already-minted number keeps meaning what it did.
    Expired,
}
