using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// <summary>Filters/sort/paging for the grid query. Everything optional — absent means "no constraint".</summary>
public sealed record PhotoQuery
{
    public string? Q { get; init; }                  // free-text search
    public Guid? CatalogId { get; init; }            // null = all catalogs
    public int? MinRating { get; init; }             // >= rating (back-compat; prefer Rating/RatingOp)
    public int? Rating { get; init; }                // star value paired with RatingOp
    /// <summary>
    /// When unset, RatingOp is its enum's zero member, so a Rating sent without an explicit op uses
    /// that member.
    /// </summary>
    public RatingOp RatingOp { get; init; }
    public string? Keyword { get; init; }
    public string? Person { get; init; }
    /// <summary>
    /// Picked and Edited are three-state: null leaves the constraint off, while true or false
    /// requires or excludes.
    /// </summary>
    public bool? Picked { get; init; }
    public bool? Edited { get; init; }
    public IReadOnlyList<PickFlag>? Flags { get; init; }
    public bool HideRejected { get; init; }          // equivalent to "not rejected"
    public IReadOnlyList<ColorLabel>? Labels { get; init; }
    public IReadOnlyList<PhotoKind>? Kinds { get; init; }   // empty/null = any
    // Metadata filters: AND across categories, OR within each value list.
    public IReadOnlyList<string>? Keywords { get; init; }       // ALL listed tags (exact, case-insensitive)
    public IReadOnlyList<string>? PeopleAny { get; init; }      // ANY listed person
    public IReadOnlyList<string>? Collections { get; init; }
    public IReadOnlyList<string>? Cameras { get; init; }
    public IReadOnlyList<string>? Lenses { get; init; }
    public IReadOnlyList<string>? FileTypes { get; init; }      // extension/format
    public IReadOnlyList<string>? Dates { get; init; }          // bucket values: date:YYYY-MM-DD, date:YYYY-MM, date:YYYY
    public IReadOnlyList<string>? Focal { get; init; }          // buckets: focal:<=24, focal:25-70, focal:>70
    public IReadOnlyList<string>? Apertures { get; init; }      // e.g. f:1.8, f:2.8, f:4, f:6.3, f:8, f:11, f:16, f:22
    public IReadOnlyList<string>? Shutters { get; init; }       // shutter:<=1/125, shutter:1/250-1/1000, shutter:1/2000-1/4000, shutter:>1/4000
    public IReadOnlyList<string>? Isos { get; init; }           // iso:100, iso:400, iso:800, iso:1600, iso:3200, iso:6400, iso:12800
    public IReadOnlyList<string>? Gps { get; init; }            // gps:with, gps:without
    public IReadOnlyList<string>? Orientations { get; init; }   // orientation:landscape|portrait|square
    public IReadOnlyList<string>? Flash { get; init; }          // flash:fired, flash:no-flash
    /// <summary>
    /// The default is page 1 of 50 rows. With pages counted from 1, page 3 at size 50 starts after
    /// the first 100 results.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    // Folder scoping: restrict to a root (and optionally a relative subfolder).
    public string? Root { get; init; }
    /// <summary>Relative folder within <see cref="Root"/>; "" or null = the root itself.</summary>
    public string? Folder { get; init; }
    /// <summary>true = include nested subfolders (default); false = only files directly in Folder.</summary>
    public bool Subfolders { get; init; } = true;
    /// <summary>Named photo set (saved collection id). A materialized collection lists its stored
    /// candidate paths (Q narrows within it; the assembled batch's catalog/root constraints apply);
    /// a smart collection resolves to its rule query.</summary>
    public string? Collection { get; init; }
    /// <summary>
    /// An unset Sort is its enum's zero member, and Desc stays null, so that key's natural
    /// direction applies.
    /// </summary>
    public PhotoSort Sort { get; init; }
    public bool? Desc { get; init; }  // null = natural direction for the sort key
}
