using System.Text.Json.Serialization;
using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>
/// Builds the stand-in service. Tests host it in-process: <c>Create(["--urls", "http://127.0.0.1:0"])</c>,
/// start it, and read the bound address from <c>Urls</c>.
/// </summary>
public static class DaldeRixServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var state = new ServiceState
        {
            QuotaBytes = builder.Configuration.GetValue<long?>("quota-bytes"),
            DirectFromBytes = builder.Configuration.GetValue("direct-from-bytes", 0L),
            DirectPartBytes = builder.Configuration.GetValue("direct-part-bytes", 5 * 1024 * 1024),
            PairingLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("pairing-seconds", 600)),
        };
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        // Every agent route needs a known device key; pairing is how a device gets one, and the public
        // gallery routes are the visitors'.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/pairing") && !path.StartsWithSegments("/api/public"))
            {
                if (state.DeviceFor(ctx.Request.Headers[ApiHeaders.DeviceKey]) is not { } device)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                ctx.Items[ServiceState.DeviceItem] = device;
            }
            await next();
        });

        Pairing.Map(app, state);
        Catalogs.Map(app, state);
        Uploads.Map(app, state);
        PhotoFiles.Map(app, state);
        Sources.Map(app, state);
        Galleries.Map(app, state);
        Diagnostics.Map(app, state);
        return app;
    }
}
