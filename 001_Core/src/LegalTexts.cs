using System.Text.RegularExpressions;

namespace com.dalderix.Core;

/// <summary>
/// The publishable legal texts, embedded in the assembly. The files
/// in docs/legal/ ARE the single source — this loads them verbatim,
/// so there is no byte-parity between shells to maintain: every
/// consumer serves these same bytes, and they pop fully prepared — no
/// per-shell string surgery (see DESIGN.md §12.5).
/// </summary>
public static partial class LegalTexts
{
    public const string BetaAgreement = "beta-agreement";
    public const string PrivacyPolicy = "privacy-policy";
    public const string GettingStarted = "getting-started";

    /// <summary>
    /// Authored into the invite email and curl flows, served raw.
    /// </summary>
    public const string InviteEmail = "invite-email";

    /// <summary>
    /// Loads the embedded document docs/legal/[name].md and returns
    /// its prepared, publishable form.
    /// </summary>
    public static LegalText Get(string name)
    {
        using Stream stream =
            typeof(LegalTexts).Assembly.GetManifestResourceStream($"legal/{name}.md")
            ?? throw new InvalidOperationException(
                $"No embedded text docs/legal/{name}.md");
        // Without an explicit encoding, StreamReader reads UTF-8 and honours a byte-order mark if
        // the file has one.
        using var reader = new StreamReader(stream);
        return Prepare(reader.ReadToEnd());
    }

    /// <summary>
    /// A document's publishable form, from its raw markdown: the
    /// author-facing HTML comment at the top is dropped (never
    /// published bytes — DESIGN §14), the governing date and version
    /// are substituted, and the placeholders the documents carry as
    /// "[[KIND, name]]" tokens are listed. The one content rule is
    /// that every token resolves before pub (DESIGN §12.5, §14).
    /// </summary>
    public static LegalText Prepare(string markdown)
    {
        // Line endings are normalized before the regex runs, so the served text is always \n-only.
        // The \A anchor and the count of 1 strip only a comment at the very start; a comment
        // anywhere else stays in the text.
        var text = LeadingComment().Replace(markdown.Replace("\r\n", "\n"), "", 1);
        text = text
            // The publication version is a fixed wire value.
            .Replace("[[VERSION, set when published]]", "2026-11-19")
            .Replace("[[DATE]]",
                Agreements.TextsDate.ToString("MMMM d, yyyy",
                    System.Globalization.CultureInfo.InvariantCulture));
        // Only tokens still present after substitution are listed. Repeats are listed once, in
        // order of first appearance. Any leftover token makes Ready false, including one whose
        // kind is not recognised.
        var open = Placeholder().Matches(text).Select(m => m.Value).Distinct().ToList();
        return new LegalText(text, open);
    }

    /// <summary>The silent authoring comment at the head of a doc
    /// file — non-normative, stripped at the seam (§14), so every
    /// transport serves the same clean bytes.</summary>
    [GeneratedRegex(@"\A\s*<!--.*?-->\s*", RegexOptions.Singleline)]
    private static partial Regex LeadingComment();

    /// <summary>
    /// The "[[KIND, name]]" tokens a doc still carries —
    /// substitution slots resolved before pub (DESIGN §12.5).
    /// </summary>
    [GeneratedRegex(@"\[\[[^\]]*\]\]")]
    private static partial Regex Placeholder();
}

/// <summary>
/// A file-backed text as the portal serves it: <see cref="Markdown"/>
/// is the prepared text (version/date substituted); an empty
/// <see cref="OpenPlaceholders"/> means nothing on the page is
/// pending an executed human record.
/// </summary>
public sealed record LegalText(
    string Markdown,
    IReadOnlyList<string> OpenPlaceholders)
{
    /// <summary>
    /// True when nothing on the page is pending an executed human
    /// record — the agreement's content rule before pub.
    /// </summary>
    public bool Ready => OpenPlaceholders.Count == 0;
}
