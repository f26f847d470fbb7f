using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>
/// The agent's end of the Lightroom plug-in's connection: one JSON message per line over loopback.
/// </summary>
public sealed class PluginBridge(ILogger<PluginBridge>? log = null) : IAsyncDisposable
{
    public event Func<PluginMessage, Task>? MessageReceived;
    public event Action? StateChanged;
    public bool IsLive => throw new NotImplementedException("Lightroom plug-in bridge");
    public HelloMessage? Hello => throw new NotImplementedException("Lightroom plug-in bridge");
    public void Start() => throw new NotImplementedException("Lightroom plug-in bridge");
    public ValueTask DisposeAsync() => throw new NotImplementedException("Lightroom plug-in bridge");
}
