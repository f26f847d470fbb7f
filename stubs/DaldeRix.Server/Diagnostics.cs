using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>Diagnostics a device sends: the zip and its note are kept, and a receipt names them.</summary>
static class Diagnostics
{
    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapPost("/api/devices/diagnostics", async (HttpContext ctx) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            if (body.Length > DiagnosticsReceipt.MaxBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            var note = ctx.Request.Headers["X-DaldeRix-Note"].ToString();
            var receipt = new DiagnosticsReceipt(Guid.NewGuid(), DateTimeOffset.UtcNow);
            using (state.Lock.EnterScope())
                state.Diagnostics.Add((receipt, (Device)ctx.Items[ServiceState.DeviceItem]!, Uri.UnescapeDataString(note), body.ToArray()));
            return Results.Ok(receipt);
        });
    }
}
