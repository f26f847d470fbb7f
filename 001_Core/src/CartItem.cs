/*
 * Immutable records hold checkout data: a start request with buyer details and cart items, its
 * response, order line details, and a development checkout session with its paid result.
 */
using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// <summary>
/// Equality is by value, so items with the same ProductId, Uuid and Quantity are equal; nothing
/// here checks that Quantity is positive.
/// </summary>
public sealed record CartItem(Guid ProductId, string Uuid, int Quantity);

public sealed record CheckoutStartRequest(string Name, string Email, IReadOnlyList<CartItem> Items);

public sealed record CheckoutStartResponse(string Url, string Token);

public sealed record OrderItemInfo(
    long Id,
    ProductKind Kind,
    string Name,
    string Uuid,
    string? FileName,
    int Quantity,
    long UnitPrice,
    bool Downloadable);

/// <summary>The development checkout stand-in's session, as its payment page shows it.</summary>
public sealed record FakeCheckoutSession(string Id, string Description, long Amount, string Currency);

public sealed record FakeCheckoutPaid(string? Url);
