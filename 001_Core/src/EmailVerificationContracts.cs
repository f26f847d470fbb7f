using System.Collections.Immutable;

namespace com.dalderix.Core;

/// <summary>Turn email codes on or off for one's own account, with an optional password.</summary>
public sealed record SetEmailCodeRequest(bool On, string? Password = null);

/// <summary>An operator turns email codes on or off for the account with the given email.</summary>
public sealed record OperatorEmailCodeRequest(string Email, bool On);

/// <summary>The agreements the beta cohort agrees to, versioned so acceptance records which text applied.</summary>
public static class Agreements
{
    /// <summary>The kinds of agreement a join must accept in full.</summary>
    public const string BetaAgreement = "beta-agreement";
    /// <summary>
    /// The second kind a join must accept in full.
    /// </summary>
    public const string PrivacyPolicy = "privacy-policy";

    /// <summary>
    /// These strings go out in JoinPreview and come back in JoinRequest, so a join records the text
    /// it accepted. Keep both in step with TextsDate when a text changes.
    /// </summary>
    public const string BetaAgreementVersion = "2026-11-19";
    public const string PrivacyPolicyVersion = "2026-11-19";

    public const string BetaAgreementPath = "/beta-agreement";
    public const string PrivacyPolicyPath = "/privacy";

    /// <summary>The publication date shown on both texts, kept here so the pages and the versions cannot
    /// drift apart.</summary>
    public static readonly DateOnly TextsDate = new(2026, 11, 19);
}
