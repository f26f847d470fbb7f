/*
 * Plain data records for price lists, seller payment setup through Stripe, gallery store
 * assignment and the public storefront view.
 */
using System.Text.Json.Serialization;

namespace com.dalderix.Core;

/// <summary>
/// Shipping and FreeShippingOver are nullable, so a price list may omit either; amounts are whole
/// longs, not decimals.
/// </summary>
public sealed record SavePriceListRequest(
    string Name,
    long? Shipping,
    long? FreeShippingOver,
    IReadOnlyList<ProductInfo> Products);

public sealed record SellerInfo(
    bool Configured,
    bool TestMode,
    string? StripeAccountId,
    bool ChargesEnabled,
    bool DetailsSubmitted,
    bool AutomaticTax);

public sealed record ConnectStripeResponse(string? Url);

public sealed record SellerSettingsRequest(bool AutomaticTax);

public sealed record SetGalleryStoreRequest(Guid? PriceListId, DateOnly? StoreUntil);

// What the public storefront receives. Counters, timestamps and anything
// else that belongs to the seller stay behind.
public sealed record PublicProduct(
    Guid Id,
    ProductKind Kind,
    string Name,
    long Price,
    bool Available,
    decimal? Width,
    decimal? Height);

/// <summary>
/// Currency is given once for the whole store, not per product.
/// </summary>
public sealed record PublicStore(
    string Currency,
    IReadOnlyList<PublicProduct> Products,
    long? Shipping,
    long? FreeShippingOver);
