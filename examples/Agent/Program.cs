// The Mac app's part, on any computer: builds the agent's services as MauiProgram.CreateMauiApp does,
// connects this computer when no key is stored, and runs the agent until Ctrl+C.
//
//   dotnet run --project examples/Agent -- <service address> <data folder> [catalog.lrcat]
using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using com.dalderix.Core;
using Microsoft.Extensions.Logging;

// Runs the sync agent from the command line: it builds the state store, API client, key store,
// sync engine and agent service over one data folder, pairs this computer by code when no key is
// stored, and can point the agent at a catalog with uploads on. It then prints status changes
// until Ctrl+C ends the wait.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <service address> <data folder> [catalog.lrcat]");
    return 2;
}
var (baseUrl, data) = (args[0], Path.GetFullPath(args[1]));
using var logging = LoggerFactory.Create(b => b.SetMinimumLevel(LogLevel.Information)
    .AddProvider(new FileLoggerProvider(Path.Combine(data, "agent.log"), LogLevel.Information)));

var state = new AgentStateStore(Path.Combine(data, "agent-state.db"));
var api = new DaldeRixApiClient(new HttpClient
{
    BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
    Timeout = TimeSpan.FromSeconds(100),
})
{
    OfferDirectUploads = true,
};
var keys = new StateStoreKeyStore(state);
var detector = new LightroomLockDetector();
var engine = new SyncEngine(state, api, keys, detector, new SyncEngineOptions
{
    SnapshotDirectory = Path.Combine(data, "snapshots"),
    PendingBackupDirectory = Path.Combine(data, "pending-backups"),
}, logging.CreateLogger<SyncEngine>());
await using var agent = new AgentService(engine, state, new PluginBridge(logging.CreateLogger<PluginBridge>()), detector,
    logging.CreateLogger<AgentService>());

if (string.IsNullOrEmpty(await keys.GetAsync()))
{
    var pairer = new DevicePairer(api, keys, state);
    var pairing = await pairer.StartAsync(engine.Options.DeviceName, engine.Options.Platform, engine.Options.AgentVersion);
    Console.WriteLine($"Your code is {pairing.Code}: type it at {pairing.ConnectUrl}");
    // A false result means the code expired, so the exit code is 1, which keeps it apart from the
    // usage error's 2.
    if (!await pairer.WaitAsync(pairing))
    {
        Console.Error.WriteLine("The code expired before it was used.");
        return 1;
    }
    Console.WriteLine("This computer is connected.");
}

if (args.Length > 2)
{
    agent.CatalogPath = args[2];
    agent.UploadsEnabled = true;
}

using var stop = new CancellationTokenSource();
// Setting e.Cancel keeps the process from being killed, so the token ends the delay and the await
// using disposes the agent.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
var shown = "";
agent.StatusChanged += s =>
{
    var line = TrayText.Tooltip(s);
    // Exchange stores the new tooltip and returns the previous one, so a line is printed only when
    // its text differs from the last one shown.
    if (Interlocked.Exchange(ref shown, line) != line) Console.WriteLine(line.Replace('\n', ' '));
};
agent.Start();
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
return 0;
