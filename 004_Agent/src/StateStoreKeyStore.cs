namespace com.dalderix.Agent.Core;

/// <summary>
/// IDeviceKeyStore backed by the agent's own state store (settings).
/// </summary>
public sealed class StateStoreKeyStore : IDeviceKeyStore
{
    private readonly AgentStateStore _state;
    public StateStoreKeyStore(AgentStateStore state) => _state = state;
    /// <summary>
    /// Both methods use the "device_key" setting; SetAsync writes synchronously, then returns an
    /// already-completed task.
    /// </summary>
    public Task<string?> GetAsync() => Task.FromResult(_state.GetSetting("device_key"));
    public Task SetAsync(string key) { _state.SetSetting("device_key", key); return Task.CompletedTask; }
}
