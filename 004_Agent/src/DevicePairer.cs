using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Links this agent to the account that started the pairing, by polling until the
/// website reports the code as connected.
/// </summary>
public sealed class DevicePairer(DaldeRixApiClient api, IDeviceKeyStore keys, AgentStateStore state)
{
    /// <summary>How often to ask whether the browser has finished, in real use.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Starts a pairing session. The caller shows the code and the link.</summary>
    public Task<StartPairingResponse> StartAsync(
        string deviceName,
        string platform,
        string agentVersion,
        CancellationToken ct = default) =>
        api.StartPairingAsync(new StartPairingRequest(deviceName, platform, agentVersion), ct);

    /// <summary>
    /// Polls until the browser connects, the code expires, or the call is cancelled.
    /// On success the key and the device id are saved and the client is set up to send them.
    /// </summary>
    public async Task<bool> WaitAsync(StartPairingResponse pairing, CancellationToken ct = default)
    {
        while (true)
        {
            var r = await api.PollPairingAsync(pairing.PairingId, pairing.PollSecret, ct);
            // A missing response ends the wait like an expired code, returning false.
            if (r == null || r.Status == "expired")
            {
                return false;
            }

            // Connected without a device keeps polling.
            if (r is { Status: "connected" } && r.Device is { } device)
            {
                // The key is stored before the id and the client; if storing fails, neither is
                // changed.
                await keys.SetAsync(device.DeviceKey);
                state.SetSetting("device_id", device.DeviceId.ToString());
                api.DeviceKey = device.DeviceKey;

                return true;
            }

            // Cancellation throws from here rather than returning false. The first poll is never
            // delayed.
            await Task.Delay(PollInterval, ct);
        }
    }
}
