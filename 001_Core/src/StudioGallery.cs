/*
 * Immutable records for galleries and for a site that pairs a host and branding with a read-only
 * gallery list.
 */
using System;
using System.Collections.Generic;

namespace com.dalderix.Core
{
    public sealed record StudioGallery(
        string Title,
        string Slug,
        string CoverUuid,
        DateTimeOffset CreatedAt);

    public sealed record StudioSite(
        string Host,
        PublicBranding Branding,
        IReadOnlyList<StudioGallery> Galleries);
}
