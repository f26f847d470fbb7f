/*
 * Drives whole sync passes of a paired agent over a generated catalog and checks what happens to
 * photo files. It covers chunked and direct uploads with SHA checks, resuming a cut upload and a
 * file deleted between passes. It also covers rendition orientation, the preview cache, skipped
 * videos, a full quota and the shared upload speed limit. Service behaviour is set by options to
 * TestService.StartAsync, faults come from a request predicate in service.Fail, and results are
 * read from service.State and the agent's status and reports.
 */
using System.Diagnostics;
using com.dalderix.Agent.Core;
using com.dalderix.Core;
using DaldeRix.Server;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace DaldeRix.Tests;

public class PhotoFilesTests
{
    /// <summary>A JPEG of one colour, or of noise, which compresses badly and so makes a bigger file.</summary>
    internal static byte[] Jpeg(int width, int height, SKColor color, bool noise = false)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        if (noise)
        {
            // Seeding with the width makes the noise, and so the file size, the same on every run
            // for a given width; each pixel gets random colour bits with alpha forced opaque.
            var random = new Random(width);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, new SKColor((uint)random.Next() | 0xFF000000));
        }
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
    }

    /// <summary>
    /// Reads only the image dimensions through a codec, without decoding the pixels.
    /// </summary>
    static SKSizeI Size(byte[] jpeg)
    {
        using var codec = SKCodec.Create(new MemoryStream(jpeg));
        return codec.Info.Size;
    }

    /// <summary>
    /// Each test syncs one catalog, so Single also checks that the service holds exactly one.
    /// </summary>
    static DaldeRix.Server.Catalog Held(TestService service) => service.State.Catalogs.Values.Single();

    [Fact]
    public async Task Originals_and_renditions_go_up_sha_checked_through_chunked_and_direct_transfer()
    {
        // Files from 40000 bytes go by direct transfer in 16384-byte parts, and smaller ones go in
        // the agent's 4096-byte chunks; only the noisy photo is large enough to go direct.
        await using var service = await TestService.StartAsync("--direct-from-bytes", "40000", "--direct-part-bytes", "16384");
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        byte[] small = Jpeg(120, 90, SKColors.Blue), big = Jpeg(300, 200, SKColors.Red, noise: true);
        cat.AddPhoto("SMALL-1", "2024/small.jpg", touchTime: 10, bytes: small);
        cat.AddPhoto("BIG-2", "2024/big.jpg", touchTime: 20, bytes: big);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path, o => o.UploadChunkSize = 4096);

        var report = await agent.Agent.SyncNowAsync();

        Assert.Equal((2, 2, 0), (report.Files.Uploaded, report.Files.Cached, report.Files.Failed));
        // BytesUploaded is exactly the two originals' lengths, so nothing else sent in the pass is
        // counted there.
        Assert.Equal(small.Length + big.Length, report.Files.BytesUploaded);
        var held = Held(service);
        foreach (var (uuid, bytes) in new[] { ("SMALL-1", small), ("BIG-2", big) })
        {
            Assert.Equal(bytes, service.State.Content[held.Originals[uuid]]);
            Assert.Equal(RenditionSource.Original, held.Renditions[uuid].Source);
        }
        Assert.Equal(new SKSizeI(300, 200), Size(held.Renditions["BIG-2"].Jpeg));
        var direct = Assert.Single(service.State.Uploads.Values, u => u.PartSize > 0);
        Assert.True(direct.Complete);
        // The part count is the length rounded up to whole parts, so a 50000-byte file would need
        // (50000 + 16383) / 16384 = 4.
        Assert.Equal((big.Length + 16383) / 16384, direct.Parts.Count);
        Assert.Equal((2, 2, 2, 0), agent.Agent.Status.Files);
        Assert.Equal("2 of 2 originals backed up", TrayText.Detail(agent.Agent.Status));

        // nothing left to do: the next pass sends nothing again
        var again = await agent.Agent.SyncNowAsync();
        Assert.Equal((0, 0), (again.Files.Uploaded, again.Files.Cached));
    }

    [Fact]
    public async Task An_upload_cut_off_midway_resumes_from_the_services_offset()
    {
        // The direct threshold is above any test photo, so the photo goes in 8192-byte chunks and
        // can be cut part way.
        await using var service = await TestService.StartAsync("--direct-from-bytes", "1000000");
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        var photo = Jpeg(200, 150, SKColors.Green, noise: true);
        cat.AddPhoto("CUT-1", "cut.jpg", touchTime: 10, bytes: photo);
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path, o => o.UploadChunkSize = 8192);
        // the third chunk of the photo's upload (not the catalog backup's) never arrives
        var chunks = 0;
        // Only PUTs to api/uploads/{id} for the upload whose length matches the photo are counted.
        // The first two get through and every later one fails, so the catalog backup is never
        // affected.
        service.Fail = r => r.Method == HttpMethod.Put && r.RequestUri!.Segments is [_, "api/", "uploads/", var id]
            && service.State.Uploads[Guid.Parse(id)].Length == photo.Length && ++chunks > 2;

        var cut = await agent.Agent.SyncNowAsync();
        Assert.Equal((0, 1), (cut.Files.Uploaded, cut.Files.Failed));
        // The service keeps the two chunks it received, 16384 bytes, and the next pass sends only
        // the rest, photo.Length minus 16384, from there.
        Assert.Equal(2 * 8192, service.State.Uploads.Values.Single(u => u.Length == photo.Length).Bytes.Length);

        service.Fail = null;
        var resumed = await agent.Agent.SyncNowAsync();

        Assert.Equal(1, resumed.Files.Uploaded);
        Assert.Equal(photo.Length - 2 * 8192, resumed.Files.BytesUploaded);
        Assert.Equal(photo, service.State.Content[Held(service).Originals["CUT-1"]]);
    }

    [Fact]
    public async Task A_photo_file_gone_since_the_catalog_was_read_does_not_keep_the_manifest_asking()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        cat.AddPhoto("GONE-1", "gone.jpg", touchTime: 10, bytes: Jpeg(40, 30, SKColors.Blue));
        cat.AddPhoto("HERE-2", "here.jpg", touchTime: 20, bytes: Jpeg(40, 30, SKColors.Red));
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path, o => o.ManifestBudget = TimeSpan.FromSeconds(5));
        // Uploads stay off for the first pass, so the catalog is read while gone.jpg still exists;
        // the file is deleted before uploads are switched on.
        agent.Agent.UploadsEnabled = false;
        await agent.Agent.SyncNowAsync();
        File.Delete(Path.Combine(dir["Photos"], "gone.jpg"));
        var manifests = 0;
        // The predicate is never true, since the count never goes below zero; it only counts
        // manifest requests.
        service.Fail = r => r.RequestUri!.AbsolutePath.EndsWith("/manifest") && ++manifests < 0;

        agent.Agent.UploadsEnabled = true;
        var report = await agent.Agent.SyncNowAsync();

        Assert.Equal(1, report.Files.Uploaded);
        // One or two manifest requests, not a repeated loop, show the missing file does not stay
        // in what the agent asks for.
        Assert.InRange(manifests, 1, 2);
    }

    [Fact]
    public void A_flipped_and_turned_photo_is_rendered_the_way_Lightroom_shows_it()
    {
        using var dir = new TempDir();
        // A 40×20 white picture with a blue block filling its top-right quarter.
        using var bitmap = new SKBitmap(40, 20);
        bitmap.Erase(SKColors.White);
        using (var canvas = new SKCanvas(bitmap)) canvas.DrawRect(20, 0, 20, 10, new SKPaint { Color = SKColors.Blue });
        var file = dir["top-right.png"];
        using (var image = SKImage.FromBitmap(bitmap)) File.WriteAllBytes(file, image.Encode(SKEncodedImageFormat.Png, 100).ToArray());

        // "AD": the top-left corner stays, the top-right one goes to the bottom left (a transpose)
        using var made = SKBitmap.Decode(RenditionMaker.Make(file, "PNG", "AD"));

        // After the transpose the picture is 20 wide and 40 tall, and the blue block sits in the
        // bottom-left quarter, where pixel (5, 35) lies.
        Assert.Equal((20, 40), (made.Width, made.Height));
        Assert.True(made.GetPixel(5, 35).Blue > 200 && made.GetPixel(5, 35).Red < 60, made.GetPixel(5, 35).ToString());
    }

    [Fact]
    public async Task A_big_enough_preview_in_Lightrooms_cache_is_used_instead_of_decoding()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        var id = cat.AddPhoto("PREV-1", "p.jpg", touchTime: 10, bytes: Jpeg(100, 80, SKColors.Blue));
        // Builds a previews folder next to the catalog with a previews.db whose ImageCacheEntry
        // row links the photo's id to a uuid and digest. The 1024 preview file sits under A/ABCD,
        // named from both. Pooling=false releases the database file when the connection closes.
        var previews = Directory.CreateDirectory(Path.Combine(dir["Lightroom"], "Test Previews.lrdata", "A", "ABCD")).Parent!.Parent!.FullName;
        using (var db = new SqliteConnection($"Data Source={Path.Combine(previews, "previews.db")};Pooling=false"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = $"CREATE TABLE ImageCacheEntry (imageId INTEGER, uuid TEXT, digest TEXT); INSERT INTO ImageCacheEntry VALUES ({id}, 'ABCD-1', 'd1')";
            cmd.ExecuteNonQuery();
        }
        File.WriteAllBytes(Path.Combine(previews, "A", "ABCD", "ABCD-1-d1_1024"), Jpeg(1024, 768, SKColors.Red));
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);

        await agent.Agent.SyncNowAsync();

        var rendition = Held(service).Renditions["PREV-1"];
        Assert.Equal(RenditionSource.PreviewCache, rendition.Source);
        // The 1024×768 preview is bigger than the 100×80 original and is used as it is, with
        // PreviewCache as its source.
        Assert.Equal(new SKSizeI(1024, 768), Size(rendition.Jpeg));
    }

    [Fact]
    public async Task Excluded_videos_are_neither_uploaded_nor_hashed_and_are_counted()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        cat.AddPhoto("PHOTO-1", "a.jpg", touchTime: 10, bytes: Jpeg(50, 50, SKColors.Blue));
        // Only its file format marks this entry as a video.
        cat.AddPhoto("VIDEO-2", "clip.mp4", touchTime: 20, bytes: new byte[5000], fileFormat: "VIDEO");
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        agent.Agent.ExcludeVideos = true;

        await agent.Agent.SyncNowAsync();

        Assert.Equal(["PHOTO-1"], Held(service).Originals.Keys);
        Assert.Equal(1, agent.Agent.Status.VideosSkipped);
        // With videos included, the video is still pending, and no hash was ever computed for it.
        var video = agent.State.PendingFiles(cat.Path, includeVideos: true).Single(f => f.Uuid == "VIDEO-2");
        Assert.Null(video.Sha256);
    }

    [Fact]
    public async Task A_full_vault_pauses_uploads_until_an_upload_is_accepted_again()
    {
        // A one-byte quota makes the service refuse the first upload as storage full, reported
        // with 0 bytes used.
        await using var service = await TestService.StartAsync("--quota-bytes", "1");
        using var dir = new TempDir();
        var cat = TestCatalog.Create(dir["Lightroom"], "Test.lrcat", dir["Photos"]);
        cat.AddPhoto("FULL-1", "a.jpg", touchTime: 10, bytes: Jpeg(60, 40, SKColors.Blue));
        await using var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path);
        var now = DateTimeOffset.UtcNow;
        // The quota clock is fixed, so the recheck wait ends only when the test moves it.
        agent.Engine.Quota.Now = () => now;

        await agent.Agent.SyncNowAsync();
        Assert.Equal(0L, agent.Agent.Status.Quota?.UsedBytes);
        Assert.Equal(1L, agent.Agent.Status.Quota?.QuotaBytes);
        Assert.Equal("Storage full: 0 bytes used", TrayText.Headline(agent.Agent.Status));

        // room again, but the agent only asks once its wait is over
        service.State.QuotaBytes = null;
        await agent.Agent.SyncNowAsync();
        Assert.Empty(Held(service).Originals);

        // Moving the clock by exactly RecheckInterval is enough for the agent to ask again; the
        // quota state then clears and the photo is stored.
        now += agent.Engine.Quota.RecheckInterval;
        await agent.Agent.SyncNowAsync();
        Assert.Null(agent.Agent.Status.Quota);
        Assert.Single(Held(service).Originals);
    }

    [Fact]
    public async Task The_upload_speed_limit_is_shared_and_a_change_applies_at_once()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        await using var agent = TestAgent.Create(service, dir.Path);
        agent.Agent.MaxUploadKBps = 20;
        var limiter = agent.Engine.Options.Limiter;

        var clock = Stopwatch.StartNew();
        // Five 10 KB waits make 50 KB, which at 20 KB/s is 2.5 s of budget; the test requires at
        // least 1.8 s.
        for (var i = 0; i < 5; i++) await limiter.WaitAsync(10 * 1024, CancellationToken.None);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.8), $"5 × 10 KB at 20 KB/s took {clock.Elapsed}");

        // Zero lifts the limit on the very limiter instance taken above, so the next wait returns
        // within a second; the two-second WaitAsync keeps a stuck wait from hanging the test.
        agent.Agent.MaxUploadKBps = 0;
        clock.Restart();
        await limiter.WaitAsync(10 * 1024, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));
    }
}
