/*
 * Maps each team role to a fixed list of capability strings and answers permission checks by
 * looking a capability up in its role's list. It also defines the records that carry team members,
 * pending invites, role changes and ownership transfers. For picks the list, Has calls For and
 * searches it, and Describe gives the matching wording for the team page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.dalderix.Core;

/// <summary>
/// Who can do what within one account.
/// </summary>
public static class Capabilities
{
    /// <summary>
    /// These string values are what Has compares against, using the default string equality, so
    /// matching is exact and case-sensitive: "Archive.View" would not match.
    /// </summary>
    public const string ArchiveView = "archive.view";
    public const string ArchiveManage = "archive.manage";
    public const string GalleriesManage = "galleries.manage";
    public const string OrdersView = "orders.view";
    public const string OrdersManage = "orders.manage";
    public const string StoreManage = "store.manage";
    public const string BrandingManage = "branding.manage";
    public const string DomainManage = "domain.manage";
    public const string OriginalsDownload = "originals.download";
    public const string DevicesManage = "devices.manage";
    public const string AuditView = "audit.view";
    public const string TeamManage = "team.manage";
    public const string Billing = "billing";

    /// Every capability, for the owner.
    public static readonly IReadOnlyList<string> All =
    [
        ArchiveView, ArchiveManage, GalleriesManage, OrdersView, OrdersManage,
        StoreManage, BrandingManage, DomainManage, OriginalsDownload,
        DevicesManage, AuditView, TeamManage, Billing,
    ];

    // What each role is allowed. An owner holds all of them.
    private static readonly IReadOnlyList<string> Manager =
    [
        ArchiveView, ArchiveManage, GalleriesManage, OrdersView, OrdersManage,
        StoreManage, BrandingManage, DomainManage, OriginalsDownload,
        DevicesManage, AuditView,
    ];
    /// <summary>
    /// Assistant holds 3 capabilities and cannot manage the archive, the store or orders.
    /// </summary>
    private static readonly IReadOnlyList<string> Assistant =
    [
        ArchiveView, GalleriesManage, OrdersView,
    ];
    /// <summary>
    /// Viewer is also the fallback in For, so any role value not matched there gets only
    /// ArchiveView.
    /// </summary>
    private static readonly IReadOnlyList<string> Viewer = [ArchiveView];

    /// <summary>
    /// Owner gets all 13 capabilities. Manager gets 11, which is everything except TeamManage and
    /// Billing. Any other role value, including one outside the enum, falls to Viewer.
    /// </summary>
    public static IReadOnlyList<string> For(Core.TeamRole role) => role switch
    {
        Core.TeamRole.Owner => All,
        Core.TeamRole.Manager => Manager,
        Core.TeamRole.Assistant => Assistant,
        _ => Viewer,
    };

    /// <summary>
    /// A capability string that is unknown or null matches no list entry, so the check returns
    /// false rather than throwing.
    /// </summary>
    public static bool Has(Core.TeamRole role, string capability) =>
        For(role).Contains(capability);

    /// For the team page: what the role means, in plain words.
    public static string Describe(Core.TeamRole role) => role switch
    {
        Core.TeamRole.Owner => "Everything, including the team, billing and deleting the account",
        Core.TeamRole.Manager => "Galleries, store, orders, branding, computers and backups, original files",
        Core.TeamRole.Assistant => "Sees the archive; makes, edits and shares galleries; sees orders",
        _ => "Sees and searches the archive, nothing else",
    };
}

/// A person with access to this account.
public sealed record TeamMember(
    Guid UserId, string Email, Core.TeamRole Role,
    DateTimeOffset CreatedAt, DateTimeOffset? LastSeenAt, bool You);

/// A pending invitation.
public sealed record TeamInviteInfo(
    Guid Id, string Email, Core.TeamRole Role,
    DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, string InvitedBy);

/// <summary>
/// MaxPeople is only carried here; nothing in these types limits the number of members or invites
/// to it.
/// </summary>
public sealed record TeamInfo(
    IReadOnlyList<TeamMember> Members, IReadOnlyList<TeamInviteInfo> Invites,
    int MaxPeople);

public sealed record InviteRequest(string Email, Core.TeamRole Role);

public sealed record SetRoleRequest(Core.TeamRole Role);

/// <summary>
/// Carries the user id of the member who receives ownership, together with a password.
/// </summary>
public sealed record TransferOwnershipRequest(Guid UserId, string Password);

/// What the invite page knows: who it is for,
/// which account, as which role, and who asked.
public sealed record InvitePreview(
    string Email, string AccountName, Core.TeamRole Role, string InvitedBy);
