/*
 * Serves chunked and direct uploads from in-memory state under one shared lock. A PUT is accepted
 * only at the offset equal to the bytes held so far. Direct parts are kept by part number until
 * completion writes them in part-number order, and then both the total length and Finish must
 * accept the result.
 */
using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>
/// Chunked uploads: <c>GET api/uploads/{id}</c> says how far one got, <c>PUT ...?offset=N</c> adds the next
/// bytes. A chunk at the wrong offset is refused with 409 and the upload's real status. Direct uploads stand in
/// for object storage: a signed address per part (<c>/s3/...</c>, no device key), then completion.
/// </summary>
static class Uploads
{
    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapGet("/api/uploads/{id:guid}", (Guid id) =>
            state.Read(() => state.Uploads.GetValueOrDefault(id)?.Status()) is { } s ? Results.Ok(s) : Results.NotFound());

        app.MapPut("/api/uploads/{id:guid}", async (Guid id, long offset, HttpRequest http) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            using var _ = state.Lock.EnterScope();
            if (state.Uploads.GetValueOrDefault(id) is not { } upload) return Results.NotFound();
            if (upload.Complete || offset != upload.Bytes.Length) return Results.Conflict(upload.Status());
            if (offset + body.Length > upload.Length) return Results.BadRequest("More bytes than the upload's length");
            upload.Bytes.Seek(offset, SeekOrigin.Begin);
            body.WriteTo(upload.Bytes);
            if (upload.Bytes.Length == upload.Length && !upload.Finish())
                return Results.UnprocessableEntity("The bytes don't match the upload's SHA-256; send them again");
            return Results.Ok(upload.Status());
        });

        app.MapPost("/api/uploads/{id:guid}/parts", (Guid id, DirectPartRequest req, HttpRequest http) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Uploads.GetValueOrDefault(id) is not { PartSize: > 0 } upload) return Results.NotFound();
            return Results.Ok(new DirectPartUrl(req.PartNumber,
                $"{http.Scheme}://{http.Host}/s3/{id}/{req.PartNumber}?t={upload.Token}"));
        });

        app.MapPut("/s3/{id:guid}/{part:int}", async (Guid id, int part, string t, HttpRequest http, HttpResponse response) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            using var _ = state.Lock.EnterScope();
            if (state.Uploads.GetValueOrDefault(id) is not { } upload || upload.Token != t) return Results.StatusCode(403);
            upload.Parts[part] = body.ToArray();
            response.Headers.ETag = Upload.ETag(upload.Parts[part]);
            return Results.Ok();
        });

        app.MapPost("/api/uploads/{id:guid}/complete", (Guid id, DirectCompleteRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (state.Uploads.GetValueOrDefault(id) is not { PartSize: > 0 } upload) return Results.NotFound();
            if (upload.Complete) return Results.Ok(upload.Status());
            if (req.Parts.Any(p => !upload.Parts.TryGetValue(p.PartNumber, out var bytes) || Upload.ETag(bytes) != p.ETag))
                return Results.BadRequest("A part is missing or its ETag is wrong");
            upload.Bytes.SetLength(0);
            foreach (var p in req.Parts.OrderBy(p => p.PartNumber)) upload.Bytes.Write(upload.Parts[p.PartNumber]);
            if (upload.Bytes.Length != upload.Length || !upload.Finish())
            {
                upload.Parts.Clear();
                return Results.UnprocessableEntity("The parts don't make the file; send them again");
            }
            return Results.Ok(upload.Status());
        });
    }
}
