namespace com.dalderix.Core;

/// What a gallery's images carry.
public enum WatermarkMode
{
    /// Nothing. The default, and what a proof is until somebody chooses otherwise.
    None,

    /// The photographer's text.
    Text,

    /// The uploaded logo.
    Logo,
}
