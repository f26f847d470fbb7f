/*
 * These tests act as the plug-in: they connect a TCP client to the agent's bridge and send JSON
 * messages one per line. They then wait with TestAgent.Until for the effects to show up in the
 * agent or in the in-process TestService. Each test starts a service and a TempDir, builds or
 * pairs an agent, and starts the bridge. It creates the renditions folder, connects a Plugin and
 * sends a hello that names the catalog and that folder. The later messages are changes,
 * renditions, gallery exports, heartbeats and applied picks, and they rely on that hello having
 * been sent.
 */
using System.Net.Sockets;
using System.Text.Json;
using com.dalderix.Agent.Core;
using com.dalderix.Core;
using SkiaSharp;

namespace DaldeRix.Tests;

public class PluginBridgeTests
{
    /// <summary>Connects to the agent's bridge as the plug-in does and writes one JSON message per line.</summary>
    sealed class Plugin(TcpClient client) : IDisposable
    {
        /// <summary>
        /// AutoFlush makes each WriteLineAsync reach the socket at once. Without it, lines would
        /// wait in the writer's buffer and the bridge might see nothing until the client is
        /// disposed.
        /// </summary>
        readonly StreamWriter _writer = new(client.GetStream()) { AutoFlush = true };

        public static async Task<Plugin> ConnectAsync(TestAgent agent)
        {
            var client = new TcpClient();
            // The bridge must already be started, because BoundPort is the port it bound to. Every
            // test starts the agent or the bridge before connecting.
            await client.ConnectAsync("127.0.0.1", agent.Bridge.BoundPort);
            return new Plugin(client);
        }

        public Task SendAsync(string json) => _writer.WriteLineAsync(json);
        /// <summary>
        /// Messages are serialised with the PluginMessage.Json options, so property names and the
        /// type field come out as the bridge reads them.
        /// </summary>
        public Task SendAsync(PluginMessage message) => SendAsync(JsonSerializer.Serialize(message, PluginMessage.Json));
        /// <summary>
        /// Closing the socket is how a test makes the plug-in go away; the first test waits for the
        /// bridge to drop its hello after this.
        /// </summary>
        public void Dispose() => client.Dispose();
    }

    [Fact]
    public async Task Hello_adopts_the_catalog_and_live_changes_and_renditions_reach_the_service()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, _, _) = CatalogSyncTests.Catalog(dir);
        await using var agent = TestAgent.Create(service, dir["data"]);
        // Pairing gives the agent a device key, and enabling uploads lets the renditions it
        // receives go on to the service.
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        agent.Agent.UploadsEnabled = true;
        agent.Agent.Start();
        var renditions = Directory.CreateDirectory(dir["Lightroom/" + RenditionMessage.FolderName]).FullName;
        using var plugin = await Plugin.ConnectAsync(agent);

        // the type may come anywhere in the object, and a line that isn't a message is skipped
        await plugin.SendAsync($$"""{"catalogPath":{{JsonSerializer.Serialize(cat.Path)}},"lrVersion":"14.1","pluginVersion":"1.0","renditionDir":{{JsonSerializer.Serialize(renditions)}},"type":"hello"}""");
        await plugin.SendAsync("not a message");
        // The agent adopts the catalog path from the hello, so no catalog was configured
        // beforehand.
        await TestAgent.Until(() => agent.Agent.CatalogPath == cat.Path && agent.Bridge.IsLive && agent.Agent.Status.PluginLive);
        // The catalog built by CatalogSyncTests holds two photos, so the sync is complete when
        // both reach the service.
        await TestAgent.Until(() => service.State.Catalogs.Values.SingleOrDefault()?.Photos.Count == 2);

        // The uuid is sent in lower case and the label as "red". The assertions below expect the
        // service to hold them as "AAAA-1" and "Red".
        await plugin.SendAsync(new ChangesMessage([new PluginPhoto("aaaa-1", 500, 5, 1, "red", ["Sunset"], null, null)]));
        var photo = service.State.Catalogs.Values.Single().Photos;
        await TestAgent.Until(() => photo["AAAA-1"].Rating == 5);
        Assert.Equal((1, "Red"), (photo["AAAA-1"].Pick, photo["AAAA-1"].ColorLabel));
        Assert.Equal(["Sunset"], photo["AAAA-1"].Keywords);

        // This rendition lies outside the renditions folder; it must be neither deleted nor
        // recorded as a plug-in export.
        var outside = dir["elsewhere.jpg"];
        File.WriteAllBytes(outside, PhotoFilesTests.Jpeg(40, 30, SKColors.Blue));
        await plugin.SendAsync(new RenditionMessage("BBBB-2", 600, outside));
        var inside = Path.Combine(renditions, "AAAA-1.jpg");
        File.WriteAllBytes(inside, PhotoFilesTests.Jpeg(40, 30, SKColors.Red));
        // This one lies inside the folder, so it is expected to be uploaded as a PluginExport and
        // then removed.
        await plugin.SendAsync(new RenditionMessage("AAAA-1", 600, inside));

        var held = service.State.Catalogs.Values.Single().Renditions;
        await TestAgent.Until(() => held.ContainsKey("AAAA-1") && held["AAAA-1"].Source == RenditionSource.PluginExport);
        await TestAgent.Until(() => !File.Exists(inside));   // only needed until it is sent
        Assert.True(File.Exists(outside));
        Assert.NotEqual(RenditionSource.PluginExport, held.GetValueOrDefault("BBBB-2")?.Source);

        plugin.Dispose();
        await TestAgent.Until(() => agent.Bridge.Hello is null && !agent.Agent.Status.PluginLive);
    }

    [Fact]
    public async Task A_rendition_from_another_catalog_than_the_one_backed_up_is_not_sent()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, _, _) = CatalogSyncTests.Catalog(dir);
        // Here the agent is already paired to the test catalog, so a hello for a different catalog
        // does not change which one is backed up.
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        agent.Agent.Start();
        var renditions = Directory.CreateDirectory(dir["Lightroom/" + RenditionMessage.FolderName]).FullName;
        using var plugin = await Plugin.ConnectAsync(agent);

        var other = dir["Other.lrcat"];
        await plugin.SendAsync(new HelloMessage(other, "14.1", "1.0", renditions));
        var file = Path.Combine(renditions, "AAAA-1.jpg");
        File.WriteAllBytes(file, PhotoFilesTests.Jpeg(40, 30, SKColors.Red));
        await plugin.SendAsync(new RenditionMessage("AAAA-1", 600, file));
        // The file is still removed even though it is never sent.
        await TestAgent.Until(() => !File.Exists(file));
        Assert.DoesNotContain(service.State.Catalogs.Values, c => c.Registration.CatalogPath == other);
    }

    [Fact]
    public async Task A_gallery_export_the_full_queue_cannot_take_is_deleted()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        // The agent is neither paired nor started as a whole, so exports pile up on the bridge's
        // queue.
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Bridge.Start();   // the plug-in is heard, and nothing takes the exports off the queue meanwhile
        var renditions = Directory.CreateDirectory(dir["Lightroom/" + RenditionMessage.FolderName]).FullName;
        using var plugin = await Plugin.ConnectAsync(agent);
        await plugin.SendAsync(new HelloMessage(dir["Test.lrcat"], "14.1", "1.0", renditions));

        // Sixty-five exports, one more than the queue holds.
        var exports = Enumerable.Range(0, 65).Select(i => Path.Combine(renditions, $"P-{i}-gallery.jpg")).ToList();
        for (var i = 0; i < exports.Count; i++)
        {
            // The bytes are not a real image because nothing reads them before the file is shed or
            // left alone.
            File.WriteAllBytes(exports[i], [1, 2, 3]);
            await plugin.SendAsync(new GalleryExportMessage($"P-{i}", 100, exports[i], "poster"));
        }
        await TestAgent.Until(() => !File.Exists(exports[^1]), 10);   // the one past the queue's 64 is shed
        // Every export except the last stays on disk.
        Assert.All(exports[..^1], f => Assert.True(File.Exists(f)));
    }

    [Fact]
    public async Task Galleries_ask_the_plugin_for_exports_and_a_visitors_picks_go_to_Lightroom_and_back()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, _, _) = CatalogSyncTests.Catalog(dir);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        // A sync first registers the catalog with the service, which gives the catalog id that the
        // gallery is created under.
        await agent.Agent.SyncNowAsync();
        var catalogId = service.State.Catalogs.Keys.Single();
        var gallery = await agent.Api.CreateGalleryAsync(new CreateGalleryRequest(catalogId, "Trip"));
        agent.Agent.Start();
        var renditions = Directory.CreateDirectory(dir["Lightroom/" + RenditionMessage.FolderName]).FullName;
        using var plugin = await Plugin.ConnectAsync(agent);

        await plugin.SendAsync(new HelloMessage(cat.Path, "14.1", "1.0", renditions));

        var requests = Path.Combine(renditions, GalleryExportRequests.FileName);
        await TestAgent.Until(() => File.Exists(requests));
        // The request file starts with the long-edge setting, followed by one uuid per line for
        // each photo the gallery needs.
        Assert.Equal(["longEdge=2560", "AAAA-1"], File.ReadAllLines(requests));
        var export = Path.Combine(renditions, "AAAA-1-gallery.jpg");
        File.WriteAllBytes(export, PhotoFilesTests.Jpeg(64, 48, SKColors.Green));
        await plugin.SendAsync(new GalleryExportMessage("AAAA-1", 100, export, "poster"));
        // Gallery exports are keyed by uuid and by the kind given in the message, here "poster".
        await TestAgent.Until(() => service.State.Catalogs[catalogId].GalleryExports.ContainsKey(("AAAA-1", "poster")));

        // a visitor picks a photo and sends the list
        var visitor = (await agent.Api.StartGalleryVisitorAsync(gallery.Slug, null, new GalleryVisitorRequest("Ann", "ann@example.com")))!;
        Assert.True((await agent.Api.SetGalleryPickAsync(gallery.Slug, null, visitor.Token, "AAAA-1", true, gallery.Lists[0].Id)).Ok);
        Assert.True((await agent.Api.SendGalleryListAsync(gallery.Slug, null, visitor.Token, gallery.Lists[0].Id)).Ok);
        // The heartbeat is sent after the visitor's list, before waiting for the picks file to
        // appear.
        await plugin.SendAsync(new HeartbeatMessage(700));

        var picks = Path.Combine(renditions, GalleryPicksFile.FileName);
        await TestAgent.Until(() => File.Exists(picks) && new FileInfo(picks).Length > 0);
        // The picks file is expected to hold exactly one JSON line, for the one list sent.
        var line = JsonDocument.Parse(File.ReadAllLines(picks).Single()).RootElement;
        Assert.Equal(("Ann", "AAAA-1"), (line.GetProperty("visitorName").GetString(), line.GetProperty("uuids")[0].GetString()));

        // The id and sentAt are echoed back from that line, so the service can tell which pick
        // change was applied.
        await plugin.SendAsync(new GalleryPicksAppliedMessage(line.GetProperty("id").GetInt64(), line.GetProperty("sentAt").GetString()!, 0));
        await TestAgent.Until(() => service.State.Read(() => service.State.PickChanges.Single().Applied));
        // Once the service has marked the change applied, the agent empties the picks file.
        await TestAgent.Until(() => new FileInfo(picks).Length == 0);
    }
}
