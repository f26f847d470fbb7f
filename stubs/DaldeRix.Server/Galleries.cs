using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>
/// Client galleries, only as far as the agent's jobs reach: a gallery made over a catalog collection wants
/// exports of its photos from the plug-in; a visitor's sent pick list becomes a gallery-pick change that the
/// agent hands to Lightroom and reports applied.
/// </summary>
static class Galleries
{
    public const int LongEdge = 2560;

    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapPost("/api/galleries", (CreateGalleryRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(req.CatalogId) is not { } catalog) return Results.NotFound();
            var gallery = new Gallery
            {
                Id = Guid.NewGuid(), Catalog = catalog, CollectionPath = req.CollectionPath,
                Slug = Guid.NewGuid().ToString("N")[..10],
            };
            state.Galleries[gallery.Id] = gallery;
            return Results.Ok(gallery.Info());
        });

        // a gallery photo wants a poster until one from its latest edit is held
        app.MapGet("/api/catalogs/{id:guid}/gallery-exports/wanted", (Guid id) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            var wanted = state.Galleries.Values.Where(g => g.Catalog == catalog).SelectMany(g => g.Photos).Distinct()
                .Where(uuid => !catalog.GalleryExports.TryGetValue((uuid, "poster"), out var held)
                    || held.EditTime < catalog.Photos[uuid].TouchTime)
                .ToList();
            return Results.Ok(new GalleryExportsWanted(LongEdge, wanted));
        });

        app.MapPut("/api/catalogs/{id:guid}/photos/{uuid}/gallery-export", async (Guid id, string uuid, string? size, double editTime, HttpRequest http) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            return Keep(catalog, uuid, size ?? "poster", editTime, body.ToArray()) ? Results.Ok() : Results.Conflict();
        });

        app.MapPost("/api/catalogs/{id:guid}/photos/{uuid}/gallery-export/uploads", (Guid id, string uuid, GalleryExportUploadRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            if (catalog.GalleryExports.TryGetValue((uuid, req.Size), out var held) && held.EditTime > req.EditTime) return Results.Conflict();
            if (state.Refuse(req.Length) is { } full) return full;
            return Results.Ok(state.StartUpload(req.Length, req.Sha256, bytes => Keep(catalog, uuid, req.Size, req.EditTime, bytes)).Status());
        });

        app.MapPost("/api/public/galleries/{slug}/visitor", (string slug, GalleryVisitorRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (BySlug(state, slug) is not { } gallery) return Results.NotFound();
            var token = Guid.NewGuid().ToString("N");
            gallery.Visitors[token] = (req.Name, []);
            return Results.Ok(Visitor(gallery, token, null));
        });

        app.MapPut("/api/public/galleries/{slug}/favorites/{uuid}", (string slug, string uuid, HttpRequest http) =>
            Pick(state, slug, http, picks => { if (!picks.Contains(uuid)) picks.Add(uuid); }));
        app.MapDelete("/api/public/galleries/{slug}/favorites/{uuid}", (string slug, string uuid, HttpRequest http) =>
            Pick(state, slug, http, picks => picks.Remove(uuid)));

        app.MapPost("/api/public/galleries/{slug}/lists/{list:guid}/send", (string slug, Guid list, HttpRequest http) =>
        {
            using var _ = state.Lock.EnterScope();
            if (BySlug(state, slug) is not { } gallery || gallery.ListId != list
                || !gallery.Visitors.TryGetValue(http.Headers[ApiHeaders.GalleryVisitor].ToString(), out var visitor))
                return Results.NotFound();
            var sentAt = DateTimeOffset.UtcNow;
            state.PickChanges.Add((new GalleryPickChange(state.PickChanges.Count + 1, gallery.Catalog.Id, gallery.Id,
                gallery.Info().Title, gallery.ListId, gallery.ListName, visitor.Name, visitor.Picks.ToList(), [], "", sentAt), false));
            return Results.Ok(Visitor(gallery, http.Headers[ApiHeaders.GalleryVisitor].ToString(), sentAt));
        });

        // the lists sent and not yet applied, oldest first; the cursor is the last id handed out
        app.MapGet("/api/gallery-picks/changes", (string? since, int? limit) =>
        {
            using var _ = state.Lock.EnterScope();
            var after = long.TryParse(since, out var s) ? s : 0;
            var open = state.PickChanges.Where(p => !p.Applied && p.Change.Id > after).Select(p => p.Change).ToList();
            var page = open.Take(limit ?? 100).ToList();
            return new GalleryPickChangesPage(page, (page.Count > 0 ? page[^1].Id : after).ToString(), open.Count > page.Count);
        });

        app.MapPost("/api/gallery-picks/applied", (GalleryPicksAppliedRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            var i = state.PickChanges.FindIndex(p => p.Change.Id == req.Id);
            if (i < 0) return Results.NotFound();
            if (state.PickChanges[i].Change.SentAt != req.SentAt) return Results.Conflict();
            state.PickChanges[i] = (state.PickChanges[i].Change, true);
            return Results.Ok();
        });
    }

    static bool Keep(Catalog catalog, string uuid, string size, double editTime, byte[] bytes)
    {
        if (catalog.GalleryExports.TryGetValue((uuid, size), out var held) && held.EditTime > editTime) return false;
        catalog.GalleryExports[(uuid, size)] = (editTime, bytes);
        return true;
    }

    static Gallery? BySlug(ServiceState state, string slug) => state.Galleries.Values.FirstOrDefault(g => g.Slug == slug);

    static IResult Pick(ServiceState state, string slug, HttpRequest http, Action<List<string>> change)
    {
        using var _ = state.Lock.EnterScope();
        if (BySlug(state, slug) is not { } gallery
            || !gallery.Visitors.TryGetValue(http.Headers[ApiHeaders.GalleryVisitor].ToString(), out var visitor))
            return Results.NotFound();
        change(visitor.Picks);
        return Results.NoContent();
    }

    static GalleryVisitorResponse Visitor(Gallery gallery, string token, DateTimeOffset? sentAt)
    {
        var (name, picks) = gallery.Visitors[token];
        return new GalleryVisitorResponse(token, name, picks.ToList(),
            [new VisitorList(gallery.ListId, gallery.ListName, null, null, picks.ToList(), sentAt)]);
    }
}
