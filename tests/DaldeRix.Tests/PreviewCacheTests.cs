/*
 * These tests check PreviewCache against a previews folder written on disk beside a catalog path.
 * Build creates a previews database whose ImageCacheEntry rows map image ids to a uuid and a
 * digest. It also writes empty preview files under folders named after the first one and the first
 * four characters of each uuid. Each test opens the cache with a work folder and checks which file
 * BestPreview picks for an image id. Another test checks that Open returns null when the database
 * is missing or unreadable.
 */
using com.dalderix.Catalog;
using Microsoft.Data.Sqlite;

namespace DaldeRix.Tests;

public class PreviewCacheTests
{
    /// <summary>
    /// The first characters of each uuid decide the folders its files sit in, for example "A" and
    /// "A1B2" for U1.
    /// </summary>
    private const string U1 = "A1B2C3D4-0000-4000-8000-000000000001";
    private const string U2 = "B1B2C3D4-0000-4000-8000-000000000002";
    private const string U3 = "C1B2C3D4-0000-4000-8000-000000000003";

    // "<Catalog> Previews.lrdata/previews.db" and the files under <uuid[0]>/<uuid[0..4]>/.
    private static string Build(TempDir tmp)
    {
        string root = tmp["Test Previews.lrdata"];
        Directory.CreateDirectory(root);
        using (var c = new SqliteConnection($"Data Source={Path.Combine(root, "previews.db")};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // The digest of U2 is stored as an integer, not text. U3 has a row but will get no
            // files.
            cmd.CommandText = $"""
                CREATE TABLE ImageCacheEntry (imageId INTEGER, uuid TEXT, digest);
                INSERT INTO ImageCacheEntry VALUES (1, '{U1}', 'd1'), (2, '{U2}', 12345), (3, '{U3}', 'd3');
                """;
            cmd.ExecuteNonQuery();
        }
        // For U1, only the 640, 2048 and 1024 files are numeric sizes with the right digest.
        // "thumb" is not a number, the ".tmp" suffix spoils the 4096 file and the 8192 file has a
        // different digest. So 2048 is the expected winner.
        foreach (string name in new[] { $"{U1}-d1_640", $"{U1}-d1_2048", $"{U1}-d1_1024", $"{U1}-d1_thumb",
                     $"{U1}-d1_4096.tmp", $"{U1}-other_8192", $"{U1}-d1.lrprev", $"{U2}-12345.lrprev" })
        {
            string dir = Path.Combine(root, name[..1], name[..4]);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), "");
        }
        // U3's folder exists but is empty.
        Directory.CreateDirectory(Path.Combine(root, "C", "C1B2"));
        // Only the catalog path is returned; Open is expected to find "Test Previews.lrdata" next
        // to it by itself.
        return tmp["Test.lrcat"];
    }

    [Fact]
    public void Largest_numeric_size_with_the_right_digest_wins()
    {
        using var tmp = new TempDir();
        using var cache = PreviewCache.Open(Build(tmp), tmp["work"])!;

        var best = cache.BestPreview(1);

        // The count matches the three ImageCacheEntry rows.
        Assert.Equal(3, cache.Count);
        Assert.Equal((Path.Combine(tmp["Test Previews.lrdata"], "A", "A1B2", U1 + "-d1_2048"), 2048), best);
    }

    [Theory]
    [InlineData(2, U2 + "-12345.lrprev")]   // no sized file: the .lrprev, size 0 (digest stored as INTEGER)
    [InlineData(3, null)]                   // nothing cached
    [InlineData(4, null)]                   // not in the cache database
    public void Fallback_and_missing_previews(long imageId, string? file)
    {
        using var tmp = new TempDir();
        using var cache = PreviewCache.Open(Build(tmp), tmp["work"])!;

        var best = cache.BestPreview(imageId);

        Assert.Equal(file, best is { } b ? Path.GetFileName(b.File) : null);
        // A fallback .lrprev file reports a long edge of 0.
        Assert.Equal(file is null ? null : 0, best?.LongEdge);
    }

    [Theory]
    [InlineData(null)]                        // no previews.db at all
    [InlineData(1024)]                        // not a database
    [InlineData(0)]                           // an empty file: a database without ImageCacheEntry
    public void Open_without_a_readable_cache_gives_null_and_leaves_no_copy(int? garbage)
    {
        using var tmp = new TempDir();
        if (garbage is { } n)
        {
            Directory.CreateDirectory(tmp["Test Previews.lrdata"]);
            // A length of 0 writes an empty file, which SQLite opens as a database with no tables.
            File.WriteAllText(Path.Combine(tmp["Test Previews.lrdata"], "previews.db"), new string('x', n));
        }

        Assert.Null(PreviewCache.Open(tmp["Test.lrcat"], tmp["work"]));
        // Whatever Open copied into the work folder must be gone after a failed open.
        Assert.Empty(Directory.Exists(tmp["work"]) ? Directory.GetDirectories(tmp["work"]) : []);
    }
}
