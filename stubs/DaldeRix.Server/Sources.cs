using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>Backup folders ("sources"): reports of their files, the bytes the service lacks, deletions, and
/// reading them back as of a time.</summary>
static class Sources
{
    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapGet("/api/sources", () => state.Read(() => state.Sources.Values.Select(s => s.Info(state)).ToList()));

        app.MapPost("/api/sources", (RegisterSourceRequest req, HttpContext ctx) =>
        {
            var device = (Device)ctx.Items[ServiceState.DeviceItem]!;
            using var _ = state.Lock.EnterScope();
            var source = state.Sources.Values.FirstOrDefault(s => s.DeviceId == device.Id && s.LocalRoot == req.LocalRoot);
            if (source is null)
            {
                source = new Source { Id = Guid.NewGuid(), DeviceId = device.Id, LocalRoot = req.LocalRoot, Label = req.Label };
                state.Sources[source.Id] = source;
            }
            return source.Info(state);
        });

        // Unchanged: the file is as the service has it; Recorded: a new version whose bytes the service
        // already holds; Upload: a new version whose bytes it needs.
        app.MapPost("/api/sources/{id:guid}/files", (Guid id, List<FileReport> files) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Sources.GetValueOrDefault(id) is not { } source) return Results.NotFound();
            return Results.Ok(files.Select(f =>
            {
                var versions = source.Files.TryGetValue(f.RelPath, out var v) ? v : source.Files[f.RelPath] = [];
                if (versions.LastOrDefault() is { Deleted: false } current && current.Sha256 == f.Sha256
                    && state.Content.ContainsKey(f.Sha256))
                    return new FileReportResult(f.RelPath, FileReportStatus.Unchanged);
                versions.Add(new FileVersion(f.Sha256, f.Size, f.MTime, DateTimeOffset.UtcNow));
                return new FileReportResult(f.RelPath, state.Content.ContainsKey(f.Sha256) ? FileReportStatus.Recorded : FileReportStatus.Upload);
            }).ToList());
        });

        app.MapPost("/api/objects/uploads", (StartObjectUploadRequest req, HttpRequest http) =>
        {
            using var _ = state.Lock.EnterScope();
            // bytes the service holds already need no upload
            if (state.Content.ContainsKey(req.Sha256)) return Results.Ok(new UploadStatus(Guid.NewGuid(), req.Length, req.Length, true));
            if (state.Refuse(req.Length) is { } full) return full;
            return Results.Ok(state.StartUpload(req.Length, req.Sha256, bytes => state.Store(req.Sha256, bytes),
                direct: http.Headers.ContainsKey(ApiHeaders.Direct)).Status());
        });

        app.MapPost("/api/sources/{id:guid}/deletions", (Guid id, DeletionsRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Sources.GetValueOrDefault(id) is not { } source) return Results.NotFound();
            var recorded = 0;
            foreach (var rel in req.RelPaths)
            {
                if (source.Files.GetValueOrDefault(rel) is not { } versions || versions[^1].Deleted) continue;
                versions.Add(versions[^1] with { RecordedAt = DateTimeOffset.UtcNow, Deleted = true });
                recorded++;
            }
            return Results.Ok(new DeletionsResult(recorded, false, null));
        });

        app.MapPost("/api/sources/{id:guid}/scan-complete", (Guid id, ScanCompleteRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Sources.GetValueOrDefault(id) is not { } source) return Results.NotFound();
            source.LastFullScanAt = DateTimeOffset.UtcNow;
            return Results.Ok();
        });

        app.MapPost("/api/sources/{id:guid}/resume", (Guid id) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Sources.GetValueOrDefault(id) is not { } source) return Results.NotFound();
            source.PauseReason = null;
            return Results.Ok();
        });

        app.MapGet("/api/sources/{id:guid}/tree", (Guid id, string? prefix, DateTimeOffset? at) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Sources.GetValueOrDefault(id) is not { } source) return Results.NotFound();
            return Results.Ok(source.Tree(at ?? DateTimeOffset.UtcNow, state)
                .Where(f => string.IsNullOrEmpty(prefix) || f.RelPath.StartsWith(prefix, StringComparison.Ordinal))
                .Select(f => new FileAtTime(f.RelPath, f.Version.Sha256, f.Version.Size, f.Version.MTime, f.Version.RecordedAt))
                .ToList());
        });

        app.MapGet("/api/sources/{id:guid}/content", (Guid id, string path, DateTimeOffset? at) =>
        {
            using var _ = state.Lock.EnterScope();
            var file = state.Sources.GetValueOrDefault(id)?.Tree(at ?? DateTimeOffset.UtcNow, state).FirstOrDefault(f => f.RelPath == path);
            return file?.Version is { } v ? Results.Bytes(state.Content[v.Sha256], "application/octet-stream") : Results.NotFound();
        });
    }
}
