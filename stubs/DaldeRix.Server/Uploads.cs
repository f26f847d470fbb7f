namespace DaldeRix.Server;

/// <summary>Chunked uploads: <c>GET api/uploads/{id}</c> says how far one got, <c>PUT ...?offset=N</c> adds
/// the next bytes. A chunk at the wrong offset is refused with 409 and the upload's real status.</summary>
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
    }
}
