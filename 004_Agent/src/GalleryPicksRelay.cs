using System.Globalization;
using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Hands the client's gallery picks for this catalog to the plug-in through <see cref="GalleryPicksFile"/>, and
/// reports them applied once the plug-in has put them into Lightroom. The cursor kept in the state store
/// stands before the first change not yet applied, so nothing is handed over twice nor skipped.
/// </summary>
public sealed class GalleryPicksRelay(AgentStateStore state, SyncEngine engine, ILogger log)
{
    /// <summary>
    /// Guards the swap and the lookup of _after between RelayAsync and AppliedAsync.
    /// </summary>
    private readonly Lock _lock = new();
    // the cursor just after each change in the file, so the cursor can move past one once it is applied
    private Dictionary<long, string> _after = new();

    /// <summary>
    /// One cursor per catalog, keyed by the full catalog path.
    /// </summary>
    static string CursorKey(string catalogPath) => "gallery_picks_cursor:" + catalogPath;

    public async Task RelayAsync(string catalogPath, string? renditionDir, CancellationToken ct)
    {
        catalogPath = Path.GetFullPath(catalogPath);
        // No rendition folder, or a catalog with no server id, means nothing is fetched or
        // written.
        if (renditionDir is null || state.GetCatalogState(catalogPath)?.ServerCatalogId is not { } catalogId) return;
        var picks = new List<(GalleryPickChange, string)>();
        var after = new Dictionary<long, string>();
        var since = state.GetSetting(CursorKey(catalogPath));
        // Pages are fetched one at a time until the server says there are no more.
        for (var more = true; more;)
        {
            // one change a page: the page's cursor is then the one just after that change
            var page = await engine.Api.GetGalleryPickChangesAsync(since, 1, ct);
            // Changes for other catalogs are skipped, but the cursor still moves past them.
            foreach (var change in page.Changes.Where(c => c.CatalogId == catalogId))
            {
                picks.Add((change, change.SentAt.ToString("O", CultureInfo.InvariantCulture)));
                // Maps each change to the cursor just after it, which is where the stored cursor
                // goes once that change is applied.
                after[change.Id] = page.Next;
            }
            // nothing for this catalog waits before here
            if (picks.Count == 0) state.SetSetting(CursorKey(catalogPath), page.Next);
            (since, more) = (page.Next, page.More);
        }
        // The map is replaced as a whole, so only changes in the file just written can move the
        // cursor.
        using (_lock.EnterScope()) _after = after;
        // Written even when there are no picks, which empties a file that earlier held picks.
        if (!GalleryPicksFile.Write(renditionDir, picks)) log.LogWarning("Not writing gallery picks to {Dir}", renditionDir);
        else if (picks.Count > 0) log.LogInformation("Handed {Count} gallery pick list(s) to the plug-in", picks.Count);
    }

    public async Task AppliedAsync(GalleryPicksAppliedMessage applied, string catalogPath, string? renditionDir, CancellationToken ct)
    {
        catalogPath = Path.GetFullPath(catalogPath);
        // Parse throws on a SentAt that isn't a date, before anything is reported or stored.
        var accepted = await engine.Api.ReportGalleryPicksAppliedAsync(new GalleryPicksAppliedRequest(applied.Id,
            DateTimeOffset.Parse(applied.SentAt, CultureInfo.InvariantCulture), applied.Missing), ct);
        log.LogInformation("Gallery picks {Id} applied in Lightroom ({Missing} missing){Stale}", applied.Id, applied.Missing,
            accepted ? "" : "; the client has sent that list again since");
        // The cursor moves only when the applied change is the lowest id in the file. Applying a
        // later one first leaves the cursor where it is, so the earlier change is handed over
        // again.
        using (_lock.EnterScope())
            if (accepted && _after.Count > 0 && _after.Keys.Min() == applied.Id)
                state.SetSetting(CursorKey(catalogPath), _after[applied.Id]);
        // Rewrites the file from the possibly advanced cursor, dropping what was just applied.
        await RelayAsync(catalogPath, renditionDir, ct);
    }
}
