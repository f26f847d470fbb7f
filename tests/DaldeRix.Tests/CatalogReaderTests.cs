/*
 * Checks the catalog reader against a small catalog built by TestCatalog in a temporary directory.
 * Each test copies the catalog into a snapshot under the work folder and reads through the
 * snapshot's reader: changes, file locations, info or membership fingerprints. Build gives one
 * photo every kind of metadata and leaves a second bare, so one catalog serves the full-read,
 * incremental, deletion and schema tests. Schema tests change the catalog with raw SQL before
 * snapshotting, to see which missing tables or columns refuse the snapshot and which only thin out
 * the data. Each snapshot is disposed after use, so a later snapshot reads the changed catalog
 * fresh.
 */
using com.dalderix.Catalog;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class CatalogReaderTests
{
    /// <summary>
    /// Seconds on the catalog's own clock, the scale LrTime converts; tests compare it with
    /// DevelopEditedAt only after LrTime.ToDateTimeOffset.
    /// </summary>
    private const double EditTime = 736_000_000;   // seconds since 2001, in 2024

    // UUID-1 (touch 100) carries every kind of metadata; UUID-2 (touch 200) sits bare at the root.
    private static (TestCatalog Cat, long P1, long P2) Build(TempDir tmp)
    {
        // The photos folder is the root that file locations are joined onto, so absolute paths in
        // the file-location test resolve beneath tmp["photos"].
        var cat = TestCatalog.Create(tmp["catalog"], "Test.lrcat", tmp["photos"]);
        // The slash-separated relative path is expected back split into folder 2024/05/ and file
        // a.jpg; the bytes make a real file on disk for the File.Exists check.
        long p1 = cat.AddPhoto("UUID-1", "2024/05/a.jpg", touchTime: 100, captureTime: "2024-05-01T10:20:30",
            rating: 4, bytes: [1, 2, 3]);
        cat.AddKeyword(p1, "Places/Paris");
        cat.AddKeyword(p1, "beach");
        cat.AddPerson(p1, "Family/Ann");
        cat.AddToCollection(p1, "Sets/Trip");
        cat.AddToCollection(p1, "Quick Collection");                         // never an ordinary collection
        // A smart collection is expected to be left out as well, so Collections ends up with
        // Sets/Trip alone.
        cat.AddToCollection(p1, "Best", TestCatalog.SmartCollection);
        cat.SetExif(p1, camera: "Canon EOS R6", lens: "RF24-105mm F4 L IS USM", fNumber: 2.8, exposureSeconds: 1 / 250.0,
            iso: 400, focalLength: 50, flash: false, latitude: 48.85, longitude: 2.35, serial: "0123");
        cat.SetIptc(p1, "Tower at dusk", "Paris");
        cat.SetDeveloped(p1, EditTime);
        cat.SetDeveloped(p1, EditTime + 500, "Export - Hard Drive");        // not an edit
        cat.AddImport(p1, "2024-05-03T08:00:00");
        // The earlier import time is the one expected as ImportedAt, even though it is added
        // second.
        cat.AddImport(p1, "2024-05-02T08:00:00");                           // imported twice: the first counts
        long p2 = cat.AddPhoto("UUID-2", "b.jpg", touchTime: 200);
        // ReadInfo returns this as the first CatalogInfo field; the optional-parts test drops its
        // table and expects null there instead.
        cat.SetVariable("Adobe_storeProviderID", "store-1");
        return (cat, p1, p2);
    }

    /// <summary>
    /// Every snapshot lands under tmp's work folder, which lets the refusal test check that nothing
    /// is left behind there.
    /// </summary>
    private static CatalogSnapshot Snapshot(TempDir tmp, TestCatalog cat) => CatalogSnapshot.Create(cat.Path, tmp["work"]);

    [Fact]
    public void Reads_every_photo_with_its_metadata()
    {
        using var tmp = new TempDir();
        using var snap = Snapshot(tmp, Build(tmp).Cat);

        // A null cursor means a full read: every photo comes back whatever its touch time.
        var changes = snap.CreateReader().ReadChanges(null);

        // 200 is the newest touch time of the two photos (UUID-2's), not UUID-1's 100.
        Assert.Equal(200, changes.MaxTouchTime);
        Assert.Equal(["UUID-1", "UUID-2"], changes.Photos.Select(p => p.Uuid));
        var p = changes.Photos[0];
        // Sorted without regard to case, since an ordinal sort would put the capital P before the
        // lowercase b; the person keyword is kept out of this list.
        Assert.Equal(["beach", "Places/Paris"], p.Keywords);
        // A person comes back by the last segment of its keyword path alone, without its parent.
        Assert.Equal(["Ann"], p.People);
        Assert.Equal(["Sets/Trip"], p.Collections);
        Assert.Equal(("Tower at dusk", "Paris"), (p.Caption, p.Title));
        Assert.Equal((4, "a.jpg", "2024/05/", "Photos"), (p.Rating, p.FileName, p.FolderPath, p.RootFolderName));
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 20, 30, TimeSpan.Zero), p.CaptureTime);
        // The develop entry named as an export, 500 seconds later, is ignored, so the edit time
        // stays EditTime.
        Assert.Equal((true, LrTime.ToDateTimeOffset(EditTime)), (p.Edited, p.DevelopEditedAt));
        Assert.Equal(new DateTimeOffset(2024, 5, 2, 8, 0, 0, TimeSpan.Zero), p.ImportedAt);
        var exif = p.Exif!;
        Assert.Equal(("Canon EOS R6", "RF24-105mm F4 L IS USM", "0123"), (exif.CameraModel, exif.Lens, exif.CameraSerial));
        Assert.Equal((2.8, 400.0, 50.0, false), (exif.FNumber, exif.Iso, exif.FocalLength, exif.FlashFired));
        // Compared to nine decimal places because 1/250 has no exact binary form.
        Assert.Equal(1 / 250.0, exif.ExposureSeconds!.Value, 9);
        Assert.Equal((48.85, 2.35), (exif.Latitude!.Value, exif.Longitude!.Value));
        var bare = changes.Photos[1];
        Assert.Equal((0, 0, 0), (bare.Keywords.Count, bare.People.Count, bare.Collections.Count));
        // With the develop table present, a photo with no edit reads Edited false, not null as in
        // the optional-parts test.
        Assert.Equal((null, null, false), (bare.Exif, bare.Caption, bare.Edited));
    }

    [Theory]
    [InlineData(150.0, null, "UUID-2", 200.0)]
    [InlineData(150.0, "UUID-1", "UUID-1|UUID-2", 200.0)]   // an older photo asked for comes with its links
    [InlineData(250.0, null, "", 250.0)]                    // nothing newer: the cursor stays
    [InlineData(250.0, "UUID-1", "UUID-1", 250.0)]
    public void Changes_since_a_touch_time(double since, string? include, string expected, double max)
    {
        using var tmp = new TempDir();
        using var snap = Snapshot(tmp, Build(tmp).Cat);

        // The include list names UUIDs to read regardless of touch time.
        var changes = snap.CreateReader().ReadChanges(since, include is null ? null : [include]);

        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), changes.Photos.Select(p => p.Uuid));
        // MaxTouchTime never falls below the cursor: since 150 with UUID-2 at 200 gives 200, while
        // since 250 with nothing newer stays 250.
        Assert.Equal(max, changes.MaxTouchTime);
        // A photo forced in by the include list must come with its full links (both keywords), not
        // as a bare row.
        Assert.All(changes.Photos.Where(p => p.Uuid == "UUID-1"), p => Assert.Equal(2, p.Keywords.Count));
    }

    [Fact]
    public void Info_counts_photos_and_follows_touches_and_deletes()
    {
        using var tmp = new TempDir();
        var (cat, p1, p2) = Build(tmp);
        using (var before = Snapshot(tmp, cat))
        {
            // Fields run store ID, database version, photo count, newest touch: two photos, newest
            // touch 200.
            Assert.Equal(new CatalogInfo("store-1", TestCatalog.DbVersion, 2, 200), before.CreateReader().ReadInfo());
        }

        cat.Touch(p1, 300, rating: 2);
        cat.Delete(p2);
        using var after = Snapshot(tmp, cat);
        var reader = after.CreateReader();

        Assert.Equal(new CatalogInfo("store-1", TestCatalog.DbVersion, 1, 300), reader.ReadInfo());
        // With cursor 200, only UUID-1 (now touched at 300) is read; the deleted UUID-2 simply no
        // longer appears.
        Assert.Equal(("UUID-1", (int?)2), reader.ReadChanges(200).Photos.Select(p => (p.Uuid, p.Rating)).Single());
        Assert.Equal(["UUID-1"], reader.ReadFileLocations().Keys);
    }

    [Fact]
    public void File_locations_join_root_folder_and_file()
    {
        using var tmp = new TempDir();
        var (cat, p1, _) = Build(tmp);
        // A virtual copy gets its own UUID but points at the master's file, so its location
        // matches UUID-1's.
        cat.AddVirtualCopy(p1, "UUID-1-VC", "Copy 1", touchTime: 150);
        using var snap = Snapshot(tmp, cat);

        var map = snap.CreateReader().ReadFileLocations();

        string a = Path.Combine(tmp["photos"], "2024", "05", "a.jpg");
        // Edited is true here because of the develop entry; the bare photo and the virtual copy
        // read false.
        Assert.Equal((a, tmp["photos"], "2024/05/a.jpg", false, true), Shape(map["UUID-1"]));
        Assert.Equal((Path.Combine(tmp["photos"], "b.jpg"), tmp["photos"], "b.jpg", false, false), Shape(map["UUID-2"]));
        Assert.Equal((a, tmp["photos"], "2024/05/a.jpg", true, false), Shape(map["UUID-1-VC"]));
        Assert.True(File.Exists(map["UUID-1"].AbsolutePath));
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 20, 30, TimeSpan.Zero), map["UUID-1"].CaptureTime);

        static (string, string, string, bool, bool?) Shape(PhotoFileLocation l) =>
            (l.AbsolutePath, l.RootPath, l.RelPath, l.IsVirtualCopy, l.Edited);
    }

    [Fact]
    public void Membership_fingerprint_changes_with_links_even_without_a_touch()
    {
        using var tmp = new TempDir();
        var (cat, p1, p2) = Build(tmp);
        // Photos 3 to 5 reuse the name Trip as a collection, a person and a keyword, so the
        // fingerprint must tell the kind of link apart, not just its name.
        long p3 = cat.AddPhoto("UUID-3", "c.jpg"), p4 = cat.AddPhoto("UUID-4", "d.jpg"), p5 = cat.AddPhoto("UUID-5", "e.jpg");
        cat.AddKeyword(p2, "Trip");
        cat.AddToCollection(p3, "Trip");
        cat.AddPerson(p4, "Trip");
        cat.AddKeyword(p5, "Trip");
        Dictionary<string, string> before;
        using (var snap = Snapshot(tmp, cat))
        {
            before = snap.CreateReader().ReadMembershipFingerprints();
        }

        // Adding a keyword leaves the touch time alone, yet the fingerprint is expected to change.
        cat.AddKeyword(p1, "Night");
        using var later = Snapshot(tmp, cat);
        var after = later.CreateReader().ReadMembershipFingerprints();

        Assert.NotEqual(before["UUID-1"], after["UUID-1"]);
        Assert.Equal(before["UUID-2"], after["UUID-2"]);
        Assert.Equal(before["UUID-2"], before["UUID-5"]);                       // same memberships, same print
        // The same name as keyword, collection and person gives three distinct prints.
        Assert.Equal(3, new[] { "UUID-2", "UUID-3", "UUID-4" }.Select(u => before[u]).Distinct().Count()); // keyword, collection, person
    }

    [Theory]
    [InlineData("DROP TABLE AgLibraryCollectionImage", "table AgLibraryCollectionImage")]
    [InlineData("ALTER TABLE AgLibraryFile DROP COLUMN sidecarExtensions", "AgLibraryFile.sidecarExtensions")]
    public void Catalog_missing_a_required_part_is_refused(string sql, string missing)
    {
        using var tmp = new TempDir();
        var cat = Build(tmp).Cat;
        // Raw SQL strips one required table or column after Build, before the snapshot is taken.
        cat.Sql(sql);

        var ex = Assert.Throws<IncompatibleCatalogException>(() => Snapshot(tmp, cat));

        // Missing lists exactly the one part, as "table X" for a table and "Table.column" for a
        // column.
        Assert.Equal([missing], ex.Result.Missing);
        Assert.Empty(Directory.GetDirectories(tmp["work"]));   // the half-made snapshot is swept
    }

    [Fact]
    public void Catalog_without_the_optional_parts_still_reads()
    {
        using var tmp = new TempDir();
        var cat = Build(tmp).Cat;
        cat.Sql("""
            DROP TABLE AgLibraryIPTC; DROP TABLE Adobe_imageDevelopSettings; DROP TABLE Adobe_variablesTable;
            DROP TABLE AgInternedExifCameraSN; ALTER TABLE AgLibraryKeyword DROP COLUMN keywordType;
            """);
        using var snap = Snapshot(tmp, cat);
        var reader = snap.CreateReader();

        var p = reader.ReadChanges(null).Photos[0];

        // Without the keywordType column, the person keyword falls in with ordinary keywords, and
        // People is empty.
        Assert.Equal(["beach", "Family/Ann", "Places/Paris"], p.Keywords);   // a person can't be told apart
        Assert.Empty(p.People);
        // With the develop table dropped, Edited becomes null (unknown) rather than false, and the
        // dropped serial table leaves CameraSerial null.
        Assert.Equal((null, null, null, null), (p.Caption, p.Title, p.Edited, p.Exif!.CameraSerial));
        Assert.Equal("Canon EOS R6", p.Exif.CameraModel);
        // Dropping the variables table leaves the store ID and database version null, while counts
        // still read.
        Assert.Equal(new CatalogInfo(null, null, 2, 200), reader.ReadInfo());
        // The missing optional parts show up as schema warnings instead of an exception.
        Assert.NotEmpty(snap.Schema.Warnings);
    }

    [Fact]
    public void Catalog_with_a_lock_file_is_in_use()
    {
        using var tmp = new TempDir();
        var cat = Build(tmp).Cat;
        File.WriteAllText(LightroomLockDetector.LockFilePath(cat.Path), "");

        var ex = Assert.Throws<CatalogInUseException>(() => Snapshot(tmp, cat));

        Assert.True(ex.State.LockFilePresent);
        // allowOpenCatalog lets the snapshot go ahead despite the lock file.
        using var anyway = CatalogSnapshot.Create(cat.Path, tmp["work"], allowOpenCatalog: true);
        Assert.Equal(2, anyway.CreateReader().ReadInfo().TotalPhotos);
    }

    [Theory]
    [InlineData("2024-05-01T10:20:30", "2024-05-01T10:20:30+00:00")]       // no offset: UTC
    [InlineData("2024-05-01T10:20:30.5+04:00", "2024-05-01T10:20:30.5+04:00")]
    [InlineData("2024-05-01T10:20:30-07:00", "2024-05-01T10:20:30-07:00")]
    [InlineData("2024-05-01T10:20:30Z", "2024-05-01T10:20:30+00:00")]
    [InlineData("sometime in May", null)]
    public void Capture_time_keeps_its_offset_or_is_utc(string text, string? expected)
    {
        var time = CatalogReader.ParseCaptureTime(text);

        // FFF drops trailing zeros, so a whole-second time prints with no fraction and .5 prints
        // as .5; an unparsable text gives null, not an exception.
        Assert.Equal(expected, time?.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFzzz", System.Globalization.CultureInfo.InvariantCulture));
    }
}
