using Microsoft.Data.Sqlite;

namespace com.dalderix.Catalog;

/// <summary>
/// The catalog's companion preview cache: the <c>&lt;Catalog&gt; Previews.lrdata</c> folder,
/// holding <c>previews.db</c> and the preview files. <c>previews.db.ImageCacheEntry(imageId, uuid,
/// digest)</c> maps each image to a cache uuid and digest; the files live under
/// <c>&lt;uuid[0]&gt;/&lt;uuid[0:4]&gt;/</c>.
/// </summary>
public sealed class PreviewCache : IDisposable
{
    /// <summary>
    /// One round trip for the whole catalog: (imageId, uuid, digest) for every cache row.
    /// The digest may come back as INTEGER, so it is read as a value and converted to text
    /// (see <see cref="Open"/>).
    /// </summary>
    public const string SelectEntries = "SELECT imageId, uuid, digest FROM ImageCacheEntry";

    private readonly string _root;
    private readonly string _copyDir;
    private readonly Dictionary<long, (string Uuid, string Digest)> _entries = new();

    private PreviewCache(string root, string copyDir) { _root = root; _copyDir = copyDir; }

    /// <summary>The previews folder next to <paramref name="catalogPath"/>:
    /// <c>Catalog.lrcat</c> → <c>Catalog Previews.lrdata</c>.</summary>
    public static string PreviewsFolder(string catalogPath) =>
        Path.Combine(Path.GetDirectoryName(catalogPath)!,
                     Path.GetFileNameWithoutExtension(catalogPath) + " Previews.lrdata");

    /// <summary>
    /// Copy the cache database (and its WAL, if any) into a throwaway folder, switch the copy
    /// out of WAL mode, and index it read-only. No cache database → null; a SQLite error while
    /// reading → null.
    /// </summary>
    public static PreviewCache? Open(string catalogPath, string? workDirectory = null)
    {
        string root = PreviewsFolder(catalogPath);
        string db = Path.Combine(root, "previews.db");
        if (!File.Exists(db)) {
            return null;
        }
        // A fresh GUID folder per call keeps concurrent opens from sharing or deleting each
        // other's copy.
        string copyDir = Path.Combine(workDirectory ?? Path.Combine(Path.GetTempPath(), "LrSync", "snapshots"),
                                      "previews-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copyDir);
        // Created before the try so the catch can sweep the copy folder through Dispose.
        var cache = new PreviewCache(root, copyDir);
        try {
            string copy = Path.Combine(copyDir, "previews.db");
            File.Copy(db, copy);
            // Recent rows may still sit only in the WAL, so copying the main file alone could miss
            // entries.
            if (File.Exists(db + "-wal")) {
                File.Copy(db + "-wal", copy + "-wal");
            }
            // Folding the WAL into the copied main file lets the read-only connection below read
            // every committed row without needing its own -wal or -shm files.
            using (var wal = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Pooling = false }.ToString())) {
                wal.Open();
                using var pragma = wal.CreateCommand();
                pragma.CommandText = "PRAGMA journal_mode=DELETE;";
                pragma.ExecuteNonQuery();
            }
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = SelectEntries;
            using var reader = command.ExecuteReader();
            while (reader.Read()) {
                if (!reader.IsDBNull(0) && !reader.IsDBNull(1) && !reader.IsDBNull(2)) {
                    // A repeated imageId keeps the last row read. Rows with any NULL column are
                    // skipped.
                    cache._entries[reader.GetInt64(0)] = (reader.GetString(1), System.Convert.ToString(reader.GetValue(2))!);
                }
            }
            return cache;
        } catch (SqliteException) {
            // The connections are already closed here, so the copy can be swept.
            cache.Dispose();
            return null;
        }
    }

    public int Count => _entries.Count;

    /// <summary>The path of the biggest cached preview for the image, or null.</summary>
    public string? PreviewFile(long imageId) => BestPreview(imageId)?.File;

    /// <summary>
    /// The biggest cached preview for the image: among the files named
    /// <c>&lt;uuid&gt;-&lt;digest&gt;_&lt;size&gt;</c>, the one with the largest numeric size,
    /// paired with that size. Without such a file, <c>&lt;uuid&gt;-&lt;digest&gt;.lrprev</c>
    /// with size 0, or null when that is missing too.
    /// </summary>
    public (string File, int LongEdge)? BestPreview(long imageId)
    {
        // A uuid shorter than four characters cannot form the two-level subfolder path.
        if (!_entries.TryGetValue(imageId, out var entry) || entry.Uuid.Length < 4) {
            return null;
        }
        string dir = Path.Combine(_root, entry.Uuid[..1], entry.Uuid[..4]);
        if (!Directory.Exists(dir)) {
            return null;
        }
        string prefix = entry.Uuid + "-" + entry.Digest;
        (string File, int LongEdge)? best = null;
        foreach (string file in Directory.EnumerateFiles(dir, prefix + "_*")) {
            string name = Path.GetFileName(file);
            // NumberStyles.None accepts only digits: "_1024" parses as 1024, while "_1024.jpg",
            // "_+5" or "_ 5" are skipped.
            if (!int.TryParse(name[(prefix.Length + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int size)) {
                continue;  // not all digits
            }
            // A size of 0 never wins, and on equal sizes the first file enumerated is kept.
            if (size > (best?.LongEdge ?? 0)) {
                best = (file, size);
            }
        }
        if (best is not null) {
            return best;
        }
        string lrprev = Path.Combine(dir, prefix + ".lrprev");
        if (!File.Exists(lrprev)) {
            return null;
        }
        // LongEdge 0 marks the .lrprev fallback, whose size is not known from its name.
        return (lrprev, 0);
    }

    public void Dispose()
    {
        // Release pooled handles before the sweep: on Windows a file that is still
        // held open cannot be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try {
            // Recursive, so the copied database and any -wal file go with the folder.
            Directory.Delete(_copyDir, true);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
            // The copy is a throwaway; at worst it is left behind.
        }
    }
}
