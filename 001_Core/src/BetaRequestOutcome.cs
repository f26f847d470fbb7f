namespace com.dalderix.Core;

/// What the sign-up-for-the-beta form said back, already told apart from "they
/// typed something wrong" — because the person ON THE PHONE has to follow
/// different instructions for each, and an HTTP status code is not something
/// someone should have to decode mid-call:
///
///   <b>Saved</b> — they are on the beta-interest sheet now.<br />
///   <b>Invalid</b> — the form refused what they typed; go back, fix it, and it
///                 will go through.<br />
///   <b>Busy</b> — we cannot save it RIGHT NOW. Nothing is wrong with what they
///                 typed, so do NOT ask them to type it again; take their email
///                 down over the phone and ask them to retry the signup page.
public enum BetaRequestOutcome
{
    /// <summary>
    /// Only Saved means the entry now exists.
    /// </summary>
    Saved,
    Invalid,
    /// <summary>
    /// Keep Busy apart from Invalid: one means retype, the other means never ask them to retype.
    /// </summary>
    Busy,
}
