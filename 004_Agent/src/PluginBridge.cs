using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's end of the Lightroom plug-in's connection: the plug-in connects over loopback and writes one
/// JSON message per line. Messages of a connection are handed on in the order they came.
/// </summary>
public sealed class PluginBridge(ILogger<PluginBridge>? log = null) : IAsyncDisposable
{
    /// <summary>The port the plug-in looks for unless told otherwise.</summary>
    public const int DefaultPort = 47613;

    private readonly ILogger _log = log ?? NullLogger<PluginBridge>.Instance;
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _lock = new();
    private TcpListener? _listener;
    private Task? _accepting;
    private Timer? _liveCheck;
    private HelloMessage? _hello;
    private DateTimeOffset _lastHeard;
    private (HelloMessage?, bool) _shown;

    /// <summary>0 takes any free port; <see cref="BoundPort"/> then says which.</summary>
    public int Port { get; init; } = DefaultPort;

    public int BoundPort { get; private set; }

    /// <summary>The plug-in sends a heartbeat well within this; silence for longer means it is gone.</summary>
    public TimeSpan LiveWindow { get; init; } = TimeSpan.FromSeconds(90);

    public event Func<PluginMessage, Task>? MessageReceived;

    /// <summary>Raised whenever <see cref="Hello"/> or <see cref="IsLive"/> changes.</summary>
    public event Action? StateChanged;

    /// <summary>The last hello of a connection that is still open.</summary>
    public HelloMessage? Hello { get { using (_lock.EnterScope()) return _hello; } }

    public bool IsLive
    {
        get { using (_lock.EnterScope()) return _hello is not null && DateTimeOffset.UtcNow - _lastHeard < LiveWindow; }
    }

    public void Start()
    {
        if (_listener is not null) return;
        _listener = new TcpListener(IPAddress.Loopback, Port);
        _listener.Start();
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync(_listener, _cts.Token);
        // going quiet changes IsLive without any message arriving
        _liveCheck = new Timer(_ => Changed(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(ct), ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException && ct.IsCancellationRequested)
        {
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        HelloMessage? hello = null;
        try
        {
            using var _ = client;
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                PluginMessage? msg;
                try { msg = JsonSerializer.Deserialize<PluginMessage>(line, PluginMessage.Json); }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    _log.LogWarning("Unreadable plug-in message skipped: {Error}", ex.Message);
                    continue;
                }
                if (msg is null) continue;

                using (_lock.EnterScope())
                {
                    _lastHeard = DateTimeOffset.UtcNow;
                    if (msg is HelloMessage h) _hello = hello = h;
                }
                Changed();
                if (MessageReceived is { } handler)
                {
                    try { await handler(msg); }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        _log.LogError(ex, "Plug-in message {Type} failed", msg.GetType().Name);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            using (_lock.EnterScope())
                if (hello is not null && ReferenceEquals(_hello, hello)) _hello = null;
            Changed();
        }
    }

    private void Changed()
    {
        var now = (Hello, IsLive);
        using (_lock.EnterScope())
        {
            if (now == _shown) return;
            _shown = now;
        }
        StateChanged?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        _listener?.Stop();
        if (_liveCheck is not null) await _liveCheck.DisposeAsync();
        if (_accepting is not null) await _accepting;
        _cts.Dispose();
    }
}
