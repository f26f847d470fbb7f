/*
 * Pairs an invite token with a password as one immutable request value.
 */
namespace com.dalderix.Core;

public sealed record AcceptInviteRequest(string Token, string Password);
