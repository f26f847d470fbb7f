using System.Security.Cryptography;
using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>
/// Connecting a computer: the agent asks for a code, the signed-in person types it on the website (here:
/// the <c>/connect</c> page, or <c>POST api/pairing/approve</c>), and the agent's polling then gets its key.
/// </summary>
static class Pairing
{
    // No 0/O or 1/I: the code is read off one screen and typed on another.
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(WebApplication app, ServiceState state)
    {
        app.MapPost("/api/pairing", (StartPairingRequest req, HttpRequest http) =>
        {
            var code = RandomNumberGenerator.GetString(Alphabet, 6);
            var session = new PairingSession
            {
                Id = Guid.NewGuid(), Code = code, PollSecret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                ExpiresAt = DateTimeOffset.UtcNow + state.PairingLifetime, Request = req,
            };
            using (state.Lock.EnterScope()) state.Pairings[session.Id] = session;
            return new StartPairingResponse(session.Id, code, session.PollSecret, session.ExpiresAt,
                $"{http.Scheme}://{http.Host}/connect?code={code}");
        });

        app.MapPost("/api/pairing/{id:guid}/poll", (Guid id, PollPairingRequest req) =>
        {
            using var _ = state.Lock.EnterScope();
            if (!state.Pairings.TryGetValue(id, out var s) || s.PollSecret != req.PollSecret) return Results.NotFound();
            if (s.Device is { } d)
            {
                state.Pairings.Remove(id);   // the key is handed out once
                return Results.Ok(new PollPairingResponse("connected", new RegisterDeviceResponse(d.Id, d.Key)));
            }
            return Results.Ok(new PollPairingResponse(DateTimeOffset.UtcNow >= s.ExpiresAt ? "expired" : "waiting", null));
        });

        app.MapPost("/api/pairing/approve", (ApprovePairingRequest req) =>
            Approve(state, req.Code) is { } d ? Results.Ok(new ApprovePairingResponse(d.Name, d.Platform)) : Results.NotFound());

        // The website's page for the code, in its plainest form.
        app.MapGet("/connect", (string? code) => Results.Content($"""
            <form method="post"><p>Connect a computer to your DaldeRix account</p>
            <input name="code" value="{System.Net.WebUtility.HtmlEncode(code)}"> <button>Connect</button></form>
            """, "text/html"));
        app.MapPost("/connect", async (HttpRequest http) =>
            Results.Content(Approve(state, (await http.ReadFormAsync())["code"]) is { } d
                ? $"Connected {d.Name}. You can close this page." : "That code is unknown or has expired.", "text/plain"));
    }

    static Device? Approve(ServiceState state, string? code)
    {
        using var _ = state.Lock.EnterScope();
        var s = state.Pairings.Values.FirstOrDefault(p =>
            p.Device is null && DateTimeOffset.UtcNow < p.ExpiresAt && string.Equals(p.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (s is null) return null;
        s.Device = new Device(Guid.NewGuid(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            s.Request.DeviceName, s.Request.Platform, s.Request.AgentVersion);
        state.Devices[s.Device.Key] = s.Device;
        return s.Device;
    }
}
