namespace com.dalderix.Core;

/// The result of a password sign-in.
/// Never name which part was wrong — that would tell a stranger the address is real.
public enum PasswordSignInStatus
{
    /// <summary>
    /// Ok is the zero value, so a default status reads as Ok.
    /// </summary>
    Ok,

    /// Wrong password, unknown email, or no account there yet — identical.
    Wrong,

    /// Too many attempts in a row.
    Locked,
}
