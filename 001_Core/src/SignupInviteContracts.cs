using System.Collections.Immutable;

namespace com.dalderix.Core;

/// <summary>Create a sign-up invite for a beta applicant.</summary>
public sealed record CreateSignupInviteRequest(string Email, Guid? BetaRequestId = null, long? QuotaBytes = null);

/// <summary>A sign-up invite as its admin sees it.</summary>
public sealed record SignupInviteInfo(
    Guid Id,
    string Email,
    SignupInviteStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    long QuotaBytes,
    Guid? BetaRequestId,
    DateTimeOffset? UsedAt,
    Guid? AccountId);

/// <summary>What the join page may show for a code, before its recipient claims anything.</summary>
public sealed record JoinPreview(
    string Email,
    DateTimeOffset ExpiresAt,
    string BetaAgreementVersion,
    string PrivacyPolicyVersion);

/// <summary>Claim an invite: the chosen sign-in name, the chosen password, and the acceptance of each text.</summary>
public sealed record JoinRequest(
    string Code,
    string AccountName,
    string Password,
    bool AcceptBetaAgreement,
    bool AcceptPrivacyPolicy,
    string BetaAgreementVersion,
    string PrivacyPolicyVersion);
