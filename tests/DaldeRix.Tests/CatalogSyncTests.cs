/*
 * Runs the agent's sync end to end against an in-process TestService. Each test builds a two-photo
 * catalog and pairs a TestAgent with the service. It then calls SyncNowAsync and inspects what the
 * service holds, the agent's status and its local state. Between passes the catalog is changed
 * directly to check four things: a pass sends only what changed, batches kept while the service is
 * down go out later, a held catalog is not read, and catalog backups are uploaded only when due.
 * Failures come in through the service's Fail hook and Down flag, and time through the agent's Now
 * option.
 */
using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using com.dalderix.Core;
using DaldeRix.Server;
using Microsoft.Data.Sqlite;

namespace DaldeRix.Tests;

public class CatalogSyncTests
{
    /// <summary>Two photos: A with a keyword and a collection, and B.</summary>
    internal static (TestCatalog Cat, long A, long B) Catalog(TempDir dir)
    {
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        // Photo row ids are returned so tests can touch or delete these photos later.
        var a = cat.AddPhoto("AAAA-1", "2024/a.jpg", touchTime: 100, rating: 4);
        cat.AddKeyword(a, "Places/Paris");
        cat.AddToCollection(a, "Trip");
        return (cat, a, cat.AddPhoto("BBBB-2", "2024/b.jpg", touchTime: 110));
    }

    /// <summary>
    /// Single() fails the test if the service holds no catalog or more than one.
    /// </summary>
    static DaldeRix.Server.Catalog Held(TestService service) => service.State.Catalogs.Values.Single();

    [Fact]
    public async Task Back_up_now_puts_the_catalog_and_its_backup_on_the_service_then_sends_only_what_changed()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, a, b) = Catalog(dir);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        // the service's backup status timing out after the sync doesn't make the sync a failure
        service.Fail = r => r.RequestUri!.AbsolutePath.EndsWith("/backup-status")
            ? throw new TaskCanceledException("timed out", new TimeoutException()) : false;

        var first = await agent.Agent.SyncNowAsync();
        // Cleared so the later passes in this test reach the service normally.
        service.Fail = null;

        // The first pass scans everything, so both photos go up as upserts.
        Assert.Equal((2, 0, true), (first.Upserts, first.Deletes, first.FullScan));
        var held = Held(service);
        Assert.Equal(["Places/Paris"], held.Photos["AAAA-1"].Keywords);
        Assert.Equal(["Trip"], held.Photos["AAAA-1"].Collections);
        Assert.Equal(4, held.Photos["AAAA-1"].Rating);
        var backup = Assert.Single(held.Backups);
        Assert.True(first.CatalogBackup.Uploaded);
        // The stored backup's hash must match the catalog file's bytes as they are on disk.
        Assert.Equal(ServiceState.Sha256(File.ReadAllBytes(cat.Path)), backup.Info.Sha256);
        var status = agent.Agent.Status;
        // PendingBatches 0 shows the outbox was fully drained by this pass.
        Assert.Equal((SyncActivity.Idle, 2, 0), (status.Activity, status.PhotosSynced, status.PendingBatches));
        Assert.StartsWith("Up to date", TrayText.Headline(status));

        // nothing changed: nothing is read or sent
        var idle = await agent.Agent.SyncNowAsync();
        Assert.Equal((0, 0, 0), (idle.Upserts, idle.Deletes, idle.Batches));

        // an edit and a deletion: one upsert, one delete
        cat.Touch(a, 200, rating: 1);
        cat.Delete(b);
        var second = await agent.Agent.SyncNowAsync();
        // Touch 200 is newer than the last seen 110, so this pass reads incrementally rather than
        // rescanning.
        Assert.Equal((1, 1, false), (second.Upserts, second.Deletes, second.FullScan));
        Assert.Equal(1, held.Photos["AAAA-1"].Rating);
        Assert.False(held.Photos.ContainsKey("BBBB-2"));

        // a keyword added without a new touch time still goes up
        cat.AddKeyword(a, "Night");
        var third = await agent.Agent.SyncNowAsync();
        Assert.Equal(1, third.Upserts);
        Assert.Equal(["Night", "Places/Paris"], held.Photos["AAAA-1"].Keywords);
        // The agent's own state counts one live photo once B is deleted.
        Assert.Equal(1, agent.State.LivePhotoCount(cat.Path));
    }

    [Fact]
    public async Task Batches_made_while_the_service_is_down_are_sent_by_a_later_pass()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, a, b) = Catalog(dir);
        // BatchSize 1 turns the two changed photos into two separate batches.
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path, o => o.BatchSize = 1);
        await agent.Agent.SyncNowAsync();

        cat.Touch(a, 300, rating: 2);
        cat.Touch(b, 300, rating: 3);
        service.Down = true;
        await Assert.ThrowsAsync<HttpRequestException>(() => agent.Agent.SyncNowAsync());
        // The pass fails offline but keeps both batches pending, so nothing is lost.
        Assert.Equal((SyncActivity.Error, ProblemKind.Offline, 2),
            (agent.Agent.Status.Activity, agent.Agent.Status.Problem, agent.Agent.Status.PendingBatches));

        service.Down = false;
        var later = await agent.Agent.SyncNowAsync();

        // Nothing new is read (0 upserts), but the two saved batches are sent.
        Assert.Equal((0, 2), (later.Upserts, later.Batches));
        Assert.Equal(0, agent.State.OutboxCount());
        Assert.Equal((2, 3), (Held(service).Photos["AAAA-1"].Rating, Held(service).Photos["BBBB-2"].Rating));
    }

    [Fact]
    public async Task Lightroom_holding_the_catalog_means_no_read_and_waiting()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, a, b) = Catalog(dir);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        File.WriteAllText(LightroomLockDetector.LockFilePath(cat.Path), "");

        // SyncNowAsync doesn't throw here; it records the waiting state instead, while the engine
        // called directly throws.
        await agent.Agent.SyncNowAsync();

        Assert.Equal(SyncActivity.WaitingForLightroomToClose, agent.Agent.Status.Activity);
        Assert.Equal("Waiting for Lightroom to close", TrayText.Headline(agent.Agent.Status));
        Assert.Empty(service.State.Catalogs);
        await Assert.ThrowsAsync<CatalogInUseException>(() => agent.Engine.SyncOnceAsync(cat.Path));
    }

    [Fact]
    public void A_catalog_held_under_its_database_lock_is_seen_as_locked()
    {
        using var dir = new TempDir();
        var (cat, _, _) = Catalog(dir);
        var detector = new LightroomLockDetector();
        Assert.False(detector.Check(cat.Path).CatalogLocked);

        using var lightroom = new SqliteConnection($"Data Source={cat.Path};Pooling=false");
        lightroom.Open();
        using var hold = lightroom.CreateCommand();
        hold.CommandText = "BEGIN EXCLUSIVE";
        // An exclusive transaction holds the database lock the way another writer would, with no
        // lock file present.
        hold.ExecuteNonQuery();

        var state = detector.Check(cat.Path);
        Assert.True(state.CatalogLocked);
        Assert.False(state.ProbeIsUnreliable());
        Assert.Empty(state.OpenHandles);   // this process's own handle is not Lightroom's
    }

    [Fact]
    public async Task A_catalog_read_while_uploads_were_off_is_backed_up_once_they_are_on()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, _, _) = Catalog(dir);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        agent.Agent.UploadsEnabled = false;
        // This pass reads and syncs the catalog but uploads no backup.
        await agent.Agent.SyncNowAsync();

        agent.Agent.UploadsEnabled = true;
        // The backup goes up once uploads are on, although the catalog hasn't changed since the
        // earlier read.
        var on = await agent.Agent.SyncNowAsync();

        Assert.True(on.CatalogBackup.Uploaded);
        Assert.Single(Held(service).Backups);
    }

    [Fact]
    public async Task A_changed_catalog_is_backed_up_again_only_after_the_interval()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, a, b) = Catalog(dir);
        var now = DateTimeOffset.UtcNow;
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path, o =>
        {
            o.CatalogBackupInterval = TimeSpan.FromHours(1);
            // A fixed clock, moved by hand below, decides when the backup interval has passed.
            o.Now = () => now;
        });
        await agent.Agent.SyncNowAsync();

        cat.Touch(a, 400);
        var soon = await agent.Agent.SyncNowAsync();
        // The catalog changed, but less than the interval has passed since the first backup, so
        // none is uploaded.
        Assert.False(soon.CatalogBackup.Uploaded);
        Assert.Single(Held(service).Backups);

        // Exactly one interval later is enough to upload again.
        now += TimeSpan.FromHours(1);
        var later = await agent.Agent.SyncNowAsync();
        Assert.True(later.CatalogBackup.Uploaded);
        Assert.Equal(2, Held(service).Backups.Count);
    }
}
