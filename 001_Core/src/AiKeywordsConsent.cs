namespace com.dalderix.Core;

/// The wording of, and consent version for, the AI-keywords suggestion.
///
/// <see cref="Version"/> is stamped against the library the moment the
/// operator turns the feature on. Only bump this when the wording means
/// something new the operator has not already agreed to; a typo fix or
/// rewording for clarity that changes nothing they agreed to is not a new
/// consent.
///
/// <see cref="Wording"/> is the single shared sentence, so no client invents
/// its own text for a consent recorded against the same library.
public static class AiKeywordsConsent
{
    /// <summary>
    /// Stamped on the library at opt-in; changing it means earlier stamps no longer match this
    /// consent.
    /// </summary>
    public const string Version = "2026-11-18";

    /// <summary>
    /// Shown word for word by every client; editing it without bumping Version pairs old consent
    /// with new words.
    /// </summary>
    public const string Wording =
        "Turn on to have small previews of your photos (not the originals) "
        + "sent to Anthropic's Claude to suggest search keywords. Anthropic "
        + "doesn't use them to train its models. Faces aren't named. You can "
        + "turn it off at any time.";
}
