using System.Text.Json.Serialization;

namespace com.dalderix.Core;

/// <summary>A gallery with its derived counts (SPEC §5.5, `O.GetGalleries` / `O.GetGallery`).</summary>
/// <param name="RawPhotoCount">Photos in the archive – the photographer's full set
/// (τ_full ≤ τ_raw, SPEC §3.2).</param>
/// <param name="WaitingForPreview">Raw photos with no visitor-facing preview yet (τ_raw − τ_web),
/// the preparing gauge.</param>
/// <param name="Slug">The link slug (SPEC §6.1) – last lineage segment of `link`; keys the
/// gallery URL and the per-gallery bundle route, so it must be path-safe (the Router
/// enforces per-segment `[0-9a-z-]+`).</param>
/// <param name="CollectionPath">The gallery's collection path (SPEC §7) – what its link
/// points at and which collection it lives inside. The Studio reads it to place the
/// gallery on its collection's page.</param>
/// <param name="Title">The display title – caption / event label (SPEC §3.3); the
/// Studio falls back to <see cref="Slug"/> when absent.</param>
/// <param name="Link">The whole gallery URL (SPEC §6.1) – base URL + collection +
/// optional section + slug, composed server-side at read time. The one and only source
/// for shares, linktree, QR and email – the Studio must never re-derive it.</param>
/// <param name="CoverUuid">The chosen cover photo's UUID (SPEC §3.1), or null when no
/// cover is set – the Studio then falls back to the first raw.</param>
/// <param name="Sort">The gallery's display sort (SPEC §3.3) – the same `sorted()` MRU
/// ordering the visitor's strip uses, so the Studio shows exactly what the client sees.</param>
/// <param name="HasPassword">True when the gallery holds a client-wide password
/// (SPEC §6.2) — the gallery page's Visitors section, which owns it.</param>
/// <param name="ExpiresOn">The `expires_on` date (SPEC §6.3), or null when unset.</param>
/// <param name="CreatedAt">First enable (SPEC §6.1) – sets the section's position.</param>
/// <param name="Enabled">True unless the gallery is parked – the Studio's enabled check.</param>
/// <param name="Downloads">View-only (SPEC §3.2, `download_view`), the default state: the
/// gallery offers no originals.</param>
/// <param name="DownloadMode">The delivery mode (SPEC §3.2, `download_full`/`download_lr`),
/// the default read Tauri-side via `effective_delivery_mode`.</param>
/// <param name="FullSharpen">The export sharpen override (empty/null → the §3.2 global
/// `full_sharpen` default): `0` is none and `low`/`mid`/`high` names a Lightroom radius
/// preset.</param>
/// <param name="HasDownloadPin">True when a download PIN is set (SPEC §6.2) — the gallery
/// page line.</param>
/// <param name="AskWhoDownloads">The ask-who gate (SPEC §6.4.1): before a visitor downloads
/// <em>full</em> photos they must type a name/email. Per-gallery override over the §3.2
/// global default (`ask_who_downloads`); the Studio renders this per-gallery value.</param>
/// <param name="FullReady">Count of photos with a full render (`τ_full` from `image_derivative`,
/// SPEC §9.2) among the gallery's raws — the "N / total ready" line shown with the mode.</param>
/// <param name="FullTotal">Total raw photos in the gallery — the "N / total" denominator.
/// Equals <see cref="RawPhotoCount"/>.</param>
/// <param name="FullComputer">Display name of the computer on a claimed render job in flight
/// for this gallery (SPEC §9.2), or null when none is busy — the gallery page's "full
/// renders queueing or being made by X".</param>
/// <param name="Watermark">The per-gallery watermark override (SPEC §3.2): Default inherits
/// the global setting, Visible / Invisible force the mark to either render mode.</param>
/// <param name="WatermarkText">The visible-mark text override — null inherits the global
/// watermark text.</param>
/// <param name="Favorites">True when visitors may favourite photos and create selections
/// (SPEC §3.2, Die Liste). False when the gallery is showcase-only: no "Liste" chrome, and
/// the share's Anlegen/Send verbs vanish — the owner opts a gallery in via its settings.</param>
/// <param name="Views">Distinct visitors (ADR 0017, `open_log`) who opened the gallery's
/// permission-gated page — one presence beat per visitor per day, regardless of devices or
/// pages (a hallway tablet and a parent's phone are two visitors). Unlike every other
/// signal this one is one-way: the hosted original stays on the hosting service; the
/// Studio learns only this number.</param>
/// <param name="LastViewedAt">Most recent presence beat for the gallery (ADR 0017,
/// `open_log`, permission-gated) — reported once, on the event view. Null when unviewed,
/// and until a change-check upload puts hosted-era days behind the view.</param>
/// <param name="DownloadCount">Total <em>full</em>-file downloads attributed to the gallery
/// (ADR 0017, `download_event`), counting every downloader. The visitor's own originals
/// bundle downloads no longer count.</param>
/// <param name="FavoriteLists">Named lists the gallery holds (SPEC §6.4, `gallery_list`) —
/// the archived bundle can host several, one per client.</param>
/// <param name="PhotoCount">Advertised photos, parked excluded — the count the visitor's
/// Liste page reports (SPEC §6.4). Always ≤ <see cref="RawPhotoCount"/>.</param>
/// <param name="Sections">The gallery's ordered folder-artifacts (SPEC §6.4.2) — cached
/// `overview.json` + `reader.bundle` that short-circuit to a static serve, keyed
/// `{section}/{fingerprint}`. The Studio's gallery-page section and its ×-delete read
/// this; the Router owns folder management and diffs them.</param>
/// <param name="Lists">The gallery's named lists (SPEC §6.4.2) — the first-party
/// mechanism, drafted on the gallery and revised in the Studio (rename / per-list
/// deliver / remove / photo edits). This Core listing returns neither photos nor
/// photographer names — those travel the session listing and the reader in their
/// session's state; the top level is <b>Bestellen</b>.</param>
/// <param name="Comments">Per-gallery comments on/off (SPEC §6.4.2). Default on — empty
/// increments and the owner's own messages need no PIN; a visitor comment
/// and every email on it (recipient's choice) still need one. Off drops every comment
/// UI and every comment relay.</param>
/// <param name="PicksToLightroom">Pick-to-Lightroom label on/off (SPEC §6.4.6), default
/// on. The gallery's picks label every photo the client picked — the label every photo
/// unpicked before it (a pick run) also carried loses it, on its own RAW and every
/// member of a twin/raw+jpeg stack alike — with <see cref="PickLabel"/> and runs
/// last-write-wins. Off stops the relay entirely; the label is retired over
/// LrC's label bookkeeping.</param>
/// <param name="PickLabel">The per-gallery pick label (SPEC §6.4.6): <c>Red</c> (the
/// default) or <c>Select</c>.</param>
/// <param name="CommentsToLightroom">On/off relays a comment into Lightroom as IPTC
/// keywords under the root keyword (SPEC §6.4.6). Relays only the visitor's comments and
/// the owner's own new ones — the retroactive send-back of edits (SPEC §6.4.6.4) ignores
/// this toggle. Switching it off retires keywords per ADR 0005.</param>
/// <param name="SentSelections">Selections the client has sent from this gallery
/// (SPEC §6.4.5; ADR 0016), archived ones included – the count behind the Studio's
/// gallery-page Selections section; the Open page lists the per-selection detail.</param>
/// <param name="PriceListId">The gallery's price list (SPEC §10), <em>explicitly</em> set —
/// the share's Bestellen section reveals only while it is. Null both before a list is chosen
/// and while on the account default; read the effective list mid-ADR 0014 state.</param>
/// <param name="StoreUntil">Zero-knowledge store-until date on the hosted bucket (SPEC §6.3),
/// or null when unset — the owner's "auto-delete stored photos on" cleanup. Not the gallery's
/// viewing window (<see cref="ExpiresOn"/>).</param>
/// <param name="ExpiryReminders">Receive the gallery's expiry reminders (SPEC §6.3) —
/// default on. The reminder-owning computer's schedule reads it per gallery every run,
/// so flipping it off retires that gallery's mails on the next run without touching
/// another gallery's schedule. Off leaves the persisted stamps alone; resume remints
/// each window's three beats.</param>
/// <param name="FavoritesReminders">Receive the gallery's favourites reminders (SPEC
/// §6.4.5). Covers the first-select courtesy (ADR 0011) and the
/// after-<see cref="ExpiresOn"/> reminders; both reader-derived. Off simply stops minting
/// — no persisted stamp — and keeps the send rights: the visitor's own Send stays.</param>
/// <param name="ScheduledSends">The gallery's send schedule (SPEC §6.4.5; ADR 0016): one
/// entry per <b>armed</b> automatic trigger — <c>expires_on</c> (+ <c>send_buffer_days</c>),
/// <c>store_until</c> (+ <c>store_buffer_days</c>), or <see cref="ExpiresOn"/> — each naming
/// the account <see cref="EmailTemplate">template</see> that delivers it, with its delay
/// and computed <see cref="ScheduledGallerySend.At">moment</see>. Empty when nothing is
/// armed: a viewing window supplies the expires trigger, so a trigger-less schedule is
/// noise. Viewing windows share the expires row's buffer and <see cref="ExpiresOn"/>-derived
/// moment — all instant moments render one local site wall-clock for comparison.</param>
/// <param name="OnStudioPage">True if the gallery has a row in the owner's `studio_page`
/// (SPEC §6.1) — drives the gallery-page's "Show on my page" checkbox.</param>
public sealed record GalleryInfo
{
    /// <summary>
    /// Records compare by value, but the list properties (Sections, Lists, ScheduledSends) compare
    /// by reference. Two instances whose lists hold equal contents are therefore not equal, and a
    /// with-copy shares the same lists.
    /// </summary>
    public Guid Id { get; init; }
    public Guid CatalogId { get; init; }
    /// <summary>
    /// CollectionPath, Title and Slug are required, so an object initializer that omits any of them
    /// does not compile. Every other member may be left at its default.
    /// </summary>
    public required string CollectionPath { get; init; }
    public required string Title { get; init; }
    public required string Slug { get; init; }
    /// <summary>
    /// When unset, Enabled is false, which reads as parked; a live gallery needs it set explicitly.
    /// </summary>
    public bool Enabled { get; init; }
    public string? CoverUuid { get; init; }
    /// <summary>
    /// Sort, DownloadMode and Watermark fall back to their enum's zero member when a reader leaves
    /// them out.
    /// </summary>
    public GallerySort Sort { get; init; }
    public bool HasPassword { get; init; }
    public DateOnly? ExpiresOn { get; init; }
    /// <summary>
    /// The explicit false only restates the bool default, so an unset value is the view-only state.
    /// </summary>
    public bool Downloads { get; init; } = false;
    public GalleryDownloads DownloadMode { get; init; }
    /// <summary>
    /// This is a free string, not an enum: nothing here limits it to 0, low, mid or high. Null and
    /// empty both mean the global default.
    /// </summary>
    public string? FullSharpen { get; init; }
    public bool HasDownloadPin { get; init; }
    /// <summary>
    /// Defaults to true, so a reader that omits it leaves full downloads behind the ask-who prompt.
    /// </summary>
    public bool AskWhoDownloads { get; init; } = true;
    /// <summary>
    /// FullReady over FullTotal forms the ready line; for example, 40 rendered out of 120 raws
    /// shows as 40 / 120.
    /// </summary>
    public int FullReady { get; init; }
    public int FullTotal { get; init; }
    public string? FullComputer { get; init; }
    public WatermarkMode Watermark { get; init; }
    public string? WatermarkText { get; init; }
    public bool Favorites { get; init; }
    public int Views { get; init; }
    public DateTimeOffset? LastViewedAt { get; init; }
    public int DownloadCount { get; init; }
    public int FavoriteLists { get; init; }
    public int PhotoCount { get; init; }
    /// <summary>
    /// Raws minus previewed ones: 120 raws with 100 previews gives 20 waiting.
    /// </summary>
    public int WaitingForPreview { get; init; }
    /// <summary>
    /// Sections, Lists and ScheduledSends start as empty collections, so an initializer that skips
    /// them yields an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Sections { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>The archived lists the viewer has opened, as a ready link each (SPEC §6.4):
    /// <c>{O}/{G}/Liste/{list}?k=…</c>, the slug only for the first. Empty on the
    /// single-gallery view (folder artifacts carry no list metadata; ADR 0016).</summary>
    public IReadOnlyList<GalleryListInfo> Lists { get; init; } = [];

    /// <summary>
    /// Comments and PicksToLightroom default to true, so omitting them leaves those features on.
    /// CommentsToLightroom and FavoritesReminders default to false.
    /// </summary>
    public bool Comments { get; init; } = true;

    public bool PicksToLightroom { get; init; } = true;

    /// <summary>
    /// Typed as a string, so nothing here restricts it to Red or Select.
    /// </summary>
    public string? PickLabel { get; init; }

    public bool CommentsToLightroom { get; init; }

    public int SentSelections { get; init; }
    /// <summary>
    /// Null covers both "no list chosen" and "on the account default", so null alone cannot tell
    /// those two apart.
    /// </summary>
    public Guid? PriceListId { get; init; }
    /// <summary>
    /// StoreUntil and ExpiresOn are plain dates with no time or zone. They are separate windows,
    /// and neither is derived from the other here.
    /// </summary>
    public DateOnly? StoreUntil { get; init; }
    /// <summary>Receive the gallery's expiry reminders (SPEC §6.3) — default on. The
    /// reminder-owning computer's schedule reads it per gallery every run, so flipping
    /// it off retires that gallery's mails on the next run without touching another
    /// gallery's schedule. Off leaves the persisted stamps alone; resume remints each
    /// window's three beats.</summary>
    public bool ExpiryReminders { get; init; } = true;
    /// <summary>Receive the gallery's favourites reminders (SPEC §6.4.5).
    /// Covers the first-select courtesy (ADR 0011) and the after-<see cref="ExpiresOn"/>
    /// reminders; both reader-derived. Off simply stops minting — no persisted stamp —
    /// and keeps the send rights: the visitor's own Send stays.</summary>
    public bool FavoritesReminders { get; init; }
    /// <summary>The gallery's send schedule (SPEC §6.4.5; ADR 0016): one entry per
    /// <b>armed</b> automatic trigger — <c>expires_on</c> (+ <c>send_buffer_days</c>),
    /// <c>store_until</c> (+ <c>store_buffer_days</c>), or <see cref="ExpiresOn"/> — each naming the
    /// account <see cref="EmailTemplate">template</see> that delivers it, with its delay and
    /// computed <see cref="ScheduledGallerySend.At">moment</see>. Empty when nothing is armed: a
    /// viewing window supplies the expires trigger, so a trigger-less schedule is noise. Viewing
    /// windows share the expires row's buffer and <see cref="ExpiresOn"/>-derived moment — all
    /// instant moments render one local site wall-clock for comparison.</summary>
    public IReadOnlyList<ScheduledGallerySend> ScheduledSends { get; init; } = [];
    public bool OnStudioPage { get; init; }
    /// <summary>
    /// Nullable in the type, so consumers must handle its absence rather than composing a URL from
    /// Slug and CollectionPath.
    /// </summary>
    public string? Link { get; init; }
}
