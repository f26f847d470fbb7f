using com.dalderix.Agent.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace com.dalderix.Agent;

/// <summary>The device key in the macOS keychain via SecureStorage.
/// The unsigned dev build (ad-hoc codesign) hits <c>errSecMissingEntitlement</c>
/// — fall back to the state DB instead of failing the pairing.</summary>
public sealed class SecureKeyStore(AgentStateStore state, ILogger<SecureKeyStore>? log = null)
    : IDeviceKeyStore
{
    private const string Name = "lrsync_device_key";
    private readonly StateStoreKeyStore _fallback = new(state);

    public async Task<string?> GetAsync()
    {
        try
        {
            // Keychain first; a null there means the key may only exist in the state DB from an
            // earlier failed write.
            return await SecureStorage.Default.GetAsync(Name) ?? await _fallback.GetAsync();
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "SecureStorage unavailable");
            return await _fallback.GetAsync();
        }
    }

    public async Task SetAsync(string key)
    {
        try
        {
            await SecureStorage.Default.SetAsync(Name, key);
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "SecureStorage unavailable, keeping the key in the state DB");
            // Only a failed keychain write reaches the state DB, so Get still reads the keychain
            // value first.
            await _fallback.SetAsync(key);
        }
    }
}
