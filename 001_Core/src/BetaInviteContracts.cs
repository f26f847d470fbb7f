/*
 * Immutable records carry beta requests, invites, heartbeats, gallery lists and comments;
 * OpsOverview bundles alerts, heartbeats, numbers, beta requests and invites into one value.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace com.dalderix.Core;

/// <summary>One beta request together with the invite it earned (if any).</summary>
public sealed record OpsBetaRequest(BetaRequestInfo Request, SignupInviteInfo? Invite);

public sealed record OpsOverview(
    IReadOnlyList<OpsAlertInfo> Alerts,
    IReadOnlyList<OpsHeartbeatInfo> Heartbeats,
    OpsNumbers Numbers,
    IReadOnlyList<OpsBetaRequest> BetaRequests,
    IReadOnlyList<SignupInviteInfo> Invites);

/// <summary>
/// FreePercent and Detail default to null, so a heartbeat can be built from Name and Kind alone.
/// </summary>
public sealed record HeartbeatRequest(string Name, string Kind, double? FreePercent = null, string? Detail = null);

public sealed record GalleryListInfo(Guid Id, string Name, int? Max, int? Min);

/// <summary>
/// Max, Min and SentAt are nullable, so a list can have no bounds and no send time.
/// </summary>
public sealed record VisitorList(Guid Id, string Name, int? Max, int? Min, IReadOnlyList<string> Uuids, DateTimeOffset? SentAt);

public sealed record GalleryCommentInfo(string Uuid, string Text, bool FromOwner, DateTimeOffset At);

public sealed record AddCommentRequest(string Text);
