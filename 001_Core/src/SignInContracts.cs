using System;
using System.Collections.Generic;
using System.Linq;

namespace com.dalderix.Core;

/// <summary>The signed-in user with their account, role and capabilities.</summary>
public sealed record SignedInUser(
    Guid UserId, string Email, Guid AccountId, string AccountName,
    bool EmailCode = true, TeamRole Role = TeamRole.Owner,
    IReadOnlyList<string>? Capabilities = null, bool IsOperator = false)
{
    /// <summary>Whether the user holds a capability: the explicit list when present,
    /// otherwise what the role grants.</summary>
    public bool Can(string capability)
        => Capabilities is not null ? Capabilities.Contains(capability)
            : global::com.dalderix.Core.Capabilities.Has(Role, capability);
}

/// <summary>Request to add a user by email.</summary>
public sealed record AddUserRequest(string Email);

/// <summary>A user of an account.</summary>
public sealed record UserInfo(Guid Id, Guid AccountId, string Email, DateTimeOffset CreatedAt,
    bool Disabled, bool EmailCode = true);

/// <summary>Sign-in with email and password.</summary>
public sealed record PasswordSignInRequest(string Email, string Password);

/// <summary>Answer to a password sign-in: a challenge token with its expiry and, optionally, a session.</summary>
public sealed record PasswordSignInResponse(string ChallengeToken, DateTimeOffset? ExpiresAt,
    WebSessionInfo? Session = null);

/// <summary>Checks a code against the challenge token of a sign-in.</summary>
public sealed record VerifyCodeRequest(string ChallengeToken, string Code);

/// <summary>Sets a password using a token.</summary>
public sealed record SetPasswordRequest(string Token, string Password);
