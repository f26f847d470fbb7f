/*
 * Covers pairing and what the agent keeps in its state store. A paired key and device id are
 * stored and reused by a fresh agent, and uploads-on survives a restart. An expired code leaves no
 * key, and syncing without a key throws NotConnectedException. Settings persist when the store is
 * reopened.
 */
using com.dalderix.Agent.Core;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class PairingTests
{
    [Fact]
    public async Task Paired_key_is_kept_and_a_restarted_agent_sends_it_on_its_first_request()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        string key;
        using (var state = new AgentStateStore(dir["data/agent-state.db"]))
        {
            // PairAsync stores the key under device_key, along with a device id that must parse as
            // a Guid and match the service's record for that key.
            key = await service.PairAsync(state);
            Assert.Equal(key, state.GetSetting("device_key"));
            Assert.True(Guid.TryParse(state.GetSetting("device_id"), out var deviceId));
            Assert.Equal(deviceId, service.State.Devices[key].Id);
        }

        // without a key the service refuses the agent's routes
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => service.Client().ListSourcesAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);

        // a restart: new store, client and engine, as at start-up; the first request carries the stored key
        await using var agent = TestAgent.Create(service, dir["data"]);
        // An empty list rather than a 401 shows the stored key was accepted without pairing again.
        Assert.Empty(await agent.Api.ListSourcesAsync());
        Assert.Equal(key, agent.Api.DeviceKey);
    }

    [Fact]
    public async Task A_restarted_agent_shows_photo_backup_on_as_it_was_left()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        // The setting is made on an agent that is then disposed; the second agent, over the same
        // data folder, still reports it after Start.
        await using (var before = TestAgent.Create(service, dir["data"]))
            before.Agent.UploadsEnabled = true;

        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Agent.Start();

        Assert.True(agent.Agent.Status.UploadsEnabled);
    }

    [Fact]
    public async Task A_code_that_expires_answers_false()
    {
        // Zero pairing seconds makes the code expire at once, so approval returns null, and
        // WaitAsync, polling every 20 ms, ends with false and no key stored.
        await using var service = await TestService.StartAsync("--pairing-seconds", "0");
        using var dir = new TempDir();
        using var state = new AgentStateStore(dir["agent-state.db"]);
        var api = service.Client();
        var pairer = new DevicePairer(api, new StateStoreKeyStore(state), state) { PollInterval = TimeSpan.FromMilliseconds(20) };

        var pairing = await pairer.StartAsync("Test Mac", "maccatalyst", "1.0");

        Assert.Null(await api.ApprovePairingAsync(pairing.Code));
        Assert.False(await pairer.WaitAsync(pairing));
        Assert.Null(state.GetSetting("device_key"));
    }

    [Fact]
    public async Task Sync_without_a_key_is_not_connected()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        await using var agent = TestAgent.Create(service, dir.Path);

        // No pairing was done, and the catalog path does not exist either; the missing key is what
        // gets reported.
        await Assert.ThrowsAsync<NotConnectedException>(() => agent.Engine.SyncOnceAsync(dir["Test.lrcat"]));
    }

    [Fact]
    public void Settings_survive_closing_and_reopening_the_store()
    {
        using var dir = new TempDir();
        using (var state = new AgentStateStore(dir["new/folder/agent-state.db"]))
        {
            // Setting a value to null removes it, and an exclude_videos value of 1 reads back as
            // ExcludeVideos true.
            state.SetSetting("catalog_path", "/Users/ann/Lightroom/Cat.lrcat");
            state.SetSetting("exclude_videos", "1");
            state.SetSetting("gone", "x");
            state.SetSetting("gone", null);
        }
        using var reopened = new AgentStateStore(dir["new/folder/agent-state.db"]);
        Assert.Equal("/Users/ann/Lightroom/Cat.lrcat", reopened.GetSetting("catalog_path"));
        Assert.True(reopened.ExcludeVideos);
        Assert.Null(reopened.GetSetting("gone"));
    }
}
