using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using com.dalderix.Core;
using DaldeRix.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DaldeRix.Tests;

/// <summary>
/// The stand-in service hosted in-process on a free loopback port, and an agent's services built against it
/// in a temporary folder as MauiProgram builds them.
/// </summary>
public sealed class TestService : IAsyncDisposable
{
    private readonly WebApplication _app;

    private TestService(WebApplication app) => _app = app;

    public ServiceState State => _app.Services.GetRequiredService<ServiceState>();
    /// <summary>
    /// Read after start, so this holds the bound port rather than 0. The trailing slash makes
    /// relative request paths resolve beneath the address instead of replacing its last segment.
    /// </summary>
    public Uri Address => new(_app.Urls.First() + "/");

    public static async Task<TestService> StartAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free loopback port. Caller arguments come last, so for a
        // repeated key their value wins over these defaults.
        var app = DaldeRixServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return new TestService(app);
    }

    /// <summary>While set, every client of this service fails as if it could not be reached.</summary>
    public bool Down { get => Fail is not null; set => Fail = value ? _ => true : null; }

    /// <summary>Requests this answers true for fail as if the service could not be reached.</summary>
    public Func<HttpRequestMessage, bool>? Fail { get; set; }

    public DaldeRixApiClient Client(string? deviceKey = null) =>
        new(new HttpClient(new Unreachable(this)) { BaseAddress = Address }) { OfferDirectUploads = true, DeviceKey = deviceKey };

    private sealed class Unreachable(TestService service) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Fail is read on each request, so setting Down also affects clients made earlier. A
        /// failed request never reaches the server.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            service.Fail?.Invoke(request) == true ? throw new HttpRequestException("Connection refused") : base.SendAsync(request, ct);
    }

    /// <summary>Connects a device the way pairing does and returns its key.</summary>
    public async Task<string> PairAsync(AgentStateStore state)
    {
        var api = Client();
        var pairer = new DevicePairer(api, new StateStoreKeyStore(state), state) { PollInterval = TimeSpan.FromMilliseconds(20) };
        var pairing = await pairer.StartAsync("Test Mac", "maccatalyst", "1.0");
        await api.ApprovePairingAsync(pairing.Code);
        Assert.True(await pairer.WaitAsync(pairing));
        return api.DeviceKey!;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>The agent's services for one data folder, built against a service as the app builds them.</summary>
public sealed class TestAgent : IAsyncDisposable
{
    public required AgentStateStore State { get; init; }
    public required DaldeRixApiClient Api { get; init; }
    public required SyncEngine Engine { get; init; }
    public required PluginBridge Bridge { get; init; }
    public required AgentService Agent { get; init; }

    /// <summary>An agent paired with the service, backing up <paramref name="catalog"/> with photo backup on.</summary>
    public static async Task<TestAgent> PairedAsync(TestService service, string data, string catalog,
        Action<SyncEngineOptions>? options = null)
    {
        var agent = Create(service, data, options);
        // Pairing runs on its own client, so the key it returns is copied onto this agent's
        // client.
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        agent.Agent.CatalogPath = catalog;
        agent.Agent.UploadsEnabled = true;
        return agent;
    }

    public static TestAgent Create(TestService service, string data, Action<SyncEngineOptions>? options = null)
    {
        var state = new AgentStateStore(System.IO.Path.Combine(data, "agent-state.db"));
        var api = service.Client();
        var detector = new LightroomLockDetector();
        var o = new SyncEngineOptions
        {
            SnapshotDirectory = System.IO.Path.Combine(data, "snapshots"),
            PendingBackupDirectory = System.IO.Path.Combine(data, "pending-backups"),
        };
        // Applied after the default folders are set, so callers can replace them.
        options?.Invoke(o);
        var engine = new SyncEngine(state, api, new StateStoreKeyStore(state), detector, o);
        var bridge = new PluginBridge { Port = 0 };
        // This is static, so it applies to every AgentService in the test process, not just this
        // agent.
        AgentService.WatchDebounce = TimeSpan.FromSeconds(1);   // a watched folder is scanned a second after its changes settle
        return new TestAgent
        {
            State = state, Api = api, Engine = engine, Bridge = bridge,
            Agent = new AgentService(engine, state, bridge, detector)
            {
                PollInterval = TimeSpan.FromMilliseconds(100), GalleryExportInterval = TimeSpan.Zero,
            },
        };
    }

    /// <summary>Waits for the agent's loops to bring about <paramref name="done"/>.</summary>
    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // done is checked before each wait, so a condition that already holds returns at once.
            Assert.True(DateTime.UtcNow < until, "timed out waiting for the agent");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The agent is disposed first because its loops use the state store.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Agent.DisposeAsync();
        State.Dispose();
    }
}
