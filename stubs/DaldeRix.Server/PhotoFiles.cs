using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>A catalog's photo files: the manifest, originals and renditions.</summary>
static class PhotoFiles
{
    public static void Map(WebApplication app, ServiceState state)
    {
        // Present: the service holds this content for the photo (or anywhere, and links it); Upload: send it;
        // Wait: the photo itself has not arrived yet.
        app.MapPost("/api/catalogs/{id:guid}/manifest", (Guid id, List<ManifestItem> items) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            return Results.Ok(items.Select(item =>
            {
                if (catalog.Originals.GetValueOrDefault(item.Uuid) == item.Sha256) return new ManifestResult(item.Uuid, ManifestStatus.Present);
                if (state.Content.ContainsKey(item.Sha256))
                {
                    catalog.Originals[item.Uuid] = item.Sha256;
                    catalog.Deduplicated++;
                    return new ManifestResult(item.Uuid, ManifestStatus.Present);
                }
                return new ManifestResult(item.Uuid, catalog.Photos.ContainsKey(item.Uuid) ? ManifestStatus.Upload : ManifestStatus.Wait);
            }).ToList());
        });

        app.MapPost("/api/catalogs/{id:guid}/uploads", (Guid id, StartUploadRequest req, HttpRequest http) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            if (state.Content.ContainsKey(req.Sha256))
            {
                catalog.Originals[req.Uuid] = req.Sha256;
                catalog.Deduplicated++;
                return Results.Ok(new UploadStatus(Guid.NewGuid(), req.Length, req.Length, true));
            }
            if (state.Refuse(req.Length) is { } full) return full;
            return Results.Ok(state.StartUpload(req.Length, req.Sha256, bytes =>
            {
                catalog.Originals[req.Uuid] = req.Sha256;
                if (state.Store(req.Sha256, bytes)) catalog.Uploaded++;
            }, direct: http.Headers.ContainsKey(ApiHeaders.Direct)).Status());
        });

        // 409 when what the service holds is at least as good: newer edits, or the same edits from a better source.
        app.MapPut("/api/catalogs/{id:guid}/photos/{uuid}/rendition",
            async (Guid id, string uuid, string? size, RenditionSource source, double editTime, HttpRequest http) =>
            {
                using var body = new MemoryStream();
                await http.Body.CopyToAsync(body);
                using var _ = state.Lock.EnterScope();
                if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
                var held = catalog.Renditions.GetValueOrDefault(uuid);
                if (held is not null && !RenditionRules.IsBetter(source, editTime, held.Source, held.EditTime)) return Results.Conflict();
                catalog.Renditions[uuid] = new Rendition(body.ToArray(), source, editTime, size ?? "2048");
                return Results.Ok();
            });
    }
}
