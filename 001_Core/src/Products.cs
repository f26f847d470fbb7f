using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// <summary>One product of a price list.</summary>
public sealed record ProductInfo(
	Guid? Id,
	ProductKind Kind,
	string Name,
	long Price,
	decimal? Width = null,
	decimal? Height = null);

/// <summary>
/// One price list with its shipping costs, its own products and the number of
/// galleries it belongs to.
/// </summary>
public sealed record PriceListInfo(
	Guid Id,
	string Name,
	long? Shipping,
	long? FreeShippingOver,
	IReadOnlyList<ProductInfo> Products,
	int Galleries);
