using System;
using System.Collections.Generic;
namespace com.dalderix.Core;
/// <summary>
/// An order as the admin sees it: buyer, status, amounts, key dates, shipping details and line items.
/// </summary>
public sealed record OrderInfo(
    Guid Id,
    string? Number,
    Guid? GalleryId,
    string? GalleryTitle,
    string? GallerySlug,
    string Name,
    string Email,
    OrderStatus Status,
    string Currency,
    long Subtotal,
    long Shipping,
    long Tax,
    long Total,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PaidAt,
    DateTimeOffset? ShippedAt,
    DateTimeOffset? RefundedAt,
    string? Carrier,
    string? Tracking,
    IReadOnlyList<string> ShipTo,
    DateTimeOffset? DownloadsUntil,
    string? StripeUrl,
    IReadOnlyList<OrderItemInfo> Items);

/// <summary>Carrier and tracking number for marking an order as shipped.</summary>
public sealed record ShipOrderRequest(string? Carrier, string? Tracking);

/// <summary>Asks for a sign-in link to be sent to an e-mail address.</summary>
public sealed record SignInLinkRequest(string Email);

/// <summary>Redeems a sign-in token.</summary>
public sealed record RedeemSignInRequest(string Token);

/// <summary>A web session created by redeeming a sign-in token.</summary>
public sealed record WebSessionInfo(string SessionToken, string Email, DateTimeOffset ExpiresAt);
