/*
 * Keeps catalogs in memory on the shared state, read through its lock or its Read call:
 * registering reuses the catalog that matches the device, local id and path. A change set whose
 * batch id is already recorded is acknowledged without being applied, and a patch for an unknown
 * photo is counted as skipped. A backup whose hash equals the latest one is answered with that
 * backup instead of a new upload.
 */
using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>Catalogs: registering one, the change sets that keep its photos, its backups and its status.</summary>
static class Catalogs
{
    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapPost("/api/catalogs", (RegisterCatalogRequest req, HttpContext ctx) =>
        {
            var device = (Device)ctx.Items[ServiceState.DeviceItem]!;
            using var _ = state.Lock.EnterScope();
            var catalog = state.Catalogs.Values.FirstOrDefault(c => c.Device.Id == device.Id
                && c.Registration.LocalCatalogId == req.LocalCatalogId && c.Registration.CatalogPath == req.CatalogPath);
            if (catalog is null)
            {
                catalog = new Catalog { Id = Guid.NewGuid(), Device = device, Registration = req };
                state.Catalogs[catalog.Id] = catalog;
            }
            return new RegisterCatalogResponse(catalog.Id);
        });

        // every catalog of the account, for a restore onto any computer
        app.MapGet("/api/account/catalogs", () => state.Read(() => state.Catalogs.Values.Select(c =>
        {
            var latest = c.Backups.LastOrDefault().Info;
            return new AccountCatalogInfo(c.Id, c.Registration.DisplayName, c.Registration.CatalogPath, c.Device.Name,
                c.Device.Platform, latest?.CreatedAt, latest?.CompressedSize);
        }).ToList()));

        app.MapPost("/api/catalogs/{id:guid}/changes", (Guid id, MetadataChangeSet set) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            // a batch sent again (its answer was lost) is acknowledged, not applied twice
            if (!catalog.Batches.Add(set.BatchId)) return Results.Ok(new ChangeSetResult(set.BatchId, 0, 0, 0, 0, true));
            foreach (var photo in set.Upserts) catalog.Photos[photo.Uuid] = photo;
            int patched = 0, skipped = 0;
            foreach (var patch in set.Patches)
            {
                if (catalog.Photos.GetValueOrDefault(patch.Uuid) is not { } photo) { skipped++; continue; }
                catalog.Photos[patch.Uuid] = Apply(photo, patch);
                patched++;
            }
            var deleted = set.Deletes.Count(catalog.Photos.Remove);
            return Results.Ok(new ChangeSetResult(set.BatchId, set.Upserts.Count, patched, deleted, skipped, false));
        });

        app.MapGet("/api/catalogs/{id:guid}/backup-status", (Guid id) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            return Results.Ok(new BackupStatus(catalog.Photos.Count, catalog.Photos.Keys.Count(catalog.Originals.ContainsKey), 0,
                catalog.Uploaded, catalog.Photos.Keys.Count(catalog.Renditions.ContainsKey), catalog.Backups.LastOrDefault().Info,
                catalog.Deduplicated));
        });

        app.MapPost("/api/catalogs/{id:guid}/backups", (Guid id, StartCatalogBackupRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Catalogs.GetValueOrDefault(id) is not { } catalog) return Results.NotFound();
            if (catalog.Backups.Count > 0 && catalog.Backups[^1].Info.Sha256 == req.Sha256)
                return Results.Ok(new StartCatalogBackupResult(true, catalog.Backups[^1].Info.Id, null));
            if (state.Refuse(req.CompressedLength) is { } full) return full;
            var upload = state.StartUpload(req.CompressedLength, req.CompressedSha256, gz =>
            {
                catalog.Backups.Add((new CatalogBackupInfo(Guid.NewGuid(), DateTimeOffset.UtcNow, req.Sha256, req.Size, gz.Length), gz));
                state.UsedBytes += gz.Length;
            });
            return Results.Ok(new StartCatalogBackupResult(false, null, upload.Status()));
        });

        app.MapGet("/api/catalogs/{id:guid}/backups", (Guid id) =>
            state.Read(() => state.Catalogs.GetValueOrDefault(id)?.Backups.Select(b => b.Info).ToList()) is { } list
                ? Results.Ok(list) : Results.NotFound());

        app.MapGet("/api/catalogs/{id:guid}/backups/{backup:guid}/download", (Guid id, Guid backup) =>
            state.Read(() => state.Catalogs.GetValueOrDefault(id)?.Backups.FirstOrDefault(b => b.Info.Id == backup).Gz) is { } gz
                ? Results.Bytes(gz, "application/gzip") : Results.NotFound());
    }

    /// <summary>A patch sets what it carries and leaves the rest as it was.</summary>
    public static PhotoRecord Apply(PhotoRecord photo, PhotoPatch patch) => photo with
    {
        TouchTime = Math.Max(photo.TouchTime, patch.EditTime),
        Rating = patch.Rating ?? photo.Rating,
        Pick = patch.Pick ?? photo.Pick,
        ColorLabel = patch.ColorLabel is null ? photo.ColorLabel : patch.ColorLabel == "" ? null : patch.ColorLabel,
        Keywords = patch.Keywords ?? photo.Keywords,
        CaptureTime = patch.CaptureTime ?? photo.CaptureTime,
        FileName = patch.FileName ?? photo.FileName,
        Collections = patch.Collections ?? photo.Collections,
    };
}
