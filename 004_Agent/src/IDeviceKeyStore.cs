namespace com.dalderix.Agent.Core;

/// <summary>
/// Where the device key lives. The interface keeps the agent core free of platform code; each platform
/// supplies its own store.
/// </summary>
public interface IDeviceKeyStore
{
    /// <summary>
    /// A null result is possible, and callers must handle it.
    /// </summary>
    Task<string?> GetAsync();
    Task SetAsync(string key);
}
