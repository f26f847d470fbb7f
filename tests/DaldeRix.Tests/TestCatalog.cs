using Microsoft.Data.Sqlite;

namespace DaldeRix.Tests;

/// <summary>
/// Builds a small catalog with Lightroom's schema: every table and column the reader
/// requires, the optional ones (IPTC with title, variables, develop settings, imports,
/// develop history, camera serials) and <c>AgLibraryKeyword.keywordType</c>.
/// Ids come from one counter for all tables, as in Lightroom. Each call opens its own
/// connection with pooling off and closes it, so the file can be copied or deleted at any time.
/// </summary>
/// <example><code>
/// var cat = TestCatalog.Create(dir, "Test.lrcat", photosRoot);
/// long id = cat.AddPhoto("UUID-1", "2024/a.jpg", touchTime: 100, bytes: [1, 2, 3]);
/// cat.AddKeyword(id, "Places/Paris"); cat.AddPerson(id, "Ann"); cat.AddToCollection(id, "Trip");
/// cat.Touch(id, 200, rating: 3); cat.Delete(id);
/// </code></example>
public sealed class TestCatalog
{
    /// <summary>The creationId of an ordinary collection.</summary>
    public const string Collection = "com.adobe.ag.library.collection";
    /// <summary>The creationId of a collection set (a folder of collections).</summary>
    public const string CollectionSet = "com.adobe.ag.library.group";
    /// <summary>The creationId of a smart collection.</summary>
    public const string SmartCollection = "com.adobe.ag.library.smart_collection";
    /// <summary>The Adobe_DBVersion every new catalog carries.</summary>
    public const string DbVersion = "1300025";

    // Each table: its name, then its columns after id_local.
    private static readonly string[] Tables =
    [
        "Adobe_variablesTable id_global name value",
        "AgLibraryRootFolder id_global absolutePath name",
        "AgLibraryFolder id_global pathFromRoot rootFolder",
        "AgLibraryFile id_global baseName extension folder sidecarExtensions",
        "Adobe_images id_global rootFile touchTime rating pick colorLabels captureTime fileFormat fileWidth fileHeight " +
            "orientation masterImage copyName",
        "AgLibraryKeyword id_global name parent keywordType",
        "AgLibraryKeywordImage image tag",
        "AgLibraryCollection creationId name parent",
        "AgLibraryCollectionImage collection image",
        "AgInternedExifCameraModel value",
        "AgInternedExifCameraSN value",
        "AgInternedExifLens value",
        "AgHarvestedExifMetadata image aperture shutterSpeed isoSpeedRating focalLength flashFired gpsLatitude gpsLongitude " +
            "hasGPS cameraModelRef cameraSNRef lensRef",
        "AgLibraryIPTC image caption title",
        "Adobe_imageDevelopSettings image hasDevelopAdjustmentsEx",
        "AgLibraryImport importDate",
        "AgLibraryImportImage image import",
        "Adobe_libraryImageDevelopHistoryStep image dateCreated name",
    ];

    /// <summary>The catalog file.</summary>
    public string Path { get; }
    /// <summary>The folder on disk the catalog's one root folder points at.</summary>
    public string PhotosRoot { get; }

    /// <summary>
    /// The id_local of the one root folder, set in Create and used by every AddPhoto.
    /// </summary>
    private long _root;
    /// <summary>
    /// Cached after the first keyword, so the nameless root is looked up or created only once.
    /// </summary>
    private long? _keywordRoot;

    private TestCatalog(string path, string photosRoot)
    {
        Path = path; PhotosRoot = photosRoot;
    }

    /// <summary>
    /// Creates <paramref name="fileName"/> in <paramref name="dir"/> with one root folder
    /// pointing at <paramref name="photosRoot"/> (created if missing) and Adobe_DBVersion set.
    /// </summary>
    public static TestCatalog Create(string dir, string fileName, string photosRoot, string rootName = "Photos")
    {
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(photosRoot);
        string path = System.IO.Path.Combine(dir, fileName);
        using (var c = Open(path))
        {
            // Every table draws its ids from this counter. NextId increments it before returning,
            // so the first id is 101.
            Exec(c, "CREATE TABLE Adobe_entityIDCounter (value INTEGER); INSERT INTO Adobe_entityIDCounter VALUES (100);");
            // Each Tables entry is split on spaces: t[0] is the table name and the rest are
            // untyped columns. SQLite stores each value with the type it was bound with.
            foreach (string[] t in Tables.Select(t => t.Split(' ')))
            {
                // id_local is the only column with a declared type (INTEGER PRIMARY KEY).
                Exec(c, $"CREATE TABLE {t[0]} (id_local INTEGER PRIMARY KEY, {string.Join(", ", t[1..])})");
            }
        }
        var cat = new TestCatalog(path, photosRoot);
        // Stored with forward slashes and exactly one trailing slash. "C:\Photos\" becomes
        // "C:/Photos/".
        cat._root = cat.Insert("AgLibraryRootFolder", ("id_global", Uuid()),
            ("absolutePath", photosRoot.Replace('\\', '/').TrimEnd('/') + "/"), ("name", rootName));
        cat.SetVariable("Adobe_DBVersion", DbVersion);
        return cat;
    }

    /// <summary>
    /// Adds a photo whose file is <paramref name="relPath"/> below the root ("2024/a.jpg"),
    /// creating its folder row; writes <paramref name="bytes"/> to that file when given.
    /// <paramref name="captureTime"/> is stored as written (Lightroom: "2024-05-01T10:20:30").
    /// Returns the photo's id_local.
    /// </summary>
    public long AddPhoto(string uuid, string relPath, double touchTime = 0, string? captureTime = null,
        int? rating = null, byte[]? bytes = null, string fileFormat = "JPG", int pick = 0, string colorLabel = "")
    {
        // Backslashes are normalised so "2024\a.jpg" and "2024/a.jpg" share one folder row.
        relPath = relPath.Replace('\\', '/');
        int slash = relPath.LastIndexOf('/');
        // The folder keeps its trailing slash: "2024/a.jpg" gives "2024/" and "a.jpg". A bare name
        // gives "", the root itself.
        string folderPath = slash < 0 ? "" : relPath[..(slash + 1)];
        string name = relPath[(slash + 1)..];
        if (bytes is not null)
        {
            string file = System.IO.Path.Combine(PhotosRoot, relPath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }

        // An existing folder row is reused, so photos in one folder share it.
        long folder = Find("SELECT id_local FROM AgLibraryFolder WHERE rootFolder = $a AND pathFromRoot = $b", _root, folderPath)
            ?? Insert("AgLibraryFolder", ("id_global", Uuid()), ("pathFromRoot", folderPath), ("rootFolder", _root));
        // The split is at the last dot: "a.b.jpg" gives base "a.b" and extension "jpg". With no
        // dot the extension is "".
        int dot = name.LastIndexOf('.');
        long fileId = Insert("AgLibraryFile", ("id_global", Uuid()), ("baseName", dot < 0 ? name : name[..dot]),
            ("extension", dot < 0 ? "" : name[(dot + 1)..]), ("folder", folder), ("sidecarExtensions", ""));
        // Every photo gets the same 6000×4000 size and orientation "AB". Null arguments are stored
        // as NULL.
        return Insert("Adobe_images", ("id_global", uuid), ("rootFile", fileId), ("touchTime", touchTime),
            ("rating", rating), ("pick", pick), ("colorLabels", colorLabel), ("captureTime", captureTime),
            ("fileFormat", fileFormat), ("fileWidth", 6000), ("fileHeight", 4000), ("orientation", "AB"));
    }

    /// <summary>Adds a virtual copy of <paramref name="masterId"/>: same file, its own uuid.</summary>
    public long AddVirtualCopy(long masterId, string uuid, string copyName, double touchTime = 0) =>
        Insert("Adobe_images", ("id_global", uuid), ("rootFile", Find("SELECT rootFile FROM Adobe_images WHERE id_local = $a", masterId)),
            ("touchTime", touchTime), ("fileFormat", "JPG"), ("masterImage", masterId), ("copyName", copyName));

    /// <summary>Links the photo to a keyword given by its path ("Places/Paris"), creating the keywords.</summary>
    public void AddKeyword(long photoId, string path) => Link(photoId, KeywordPath(path, null));

    /// <summary>Links the photo to a person keyword (keywordType 'person'); "Family/Ann" nests it under plain "Family".</summary>
    public void AddPerson(long photoId, string path) => Link(photoId, KeywordPath(path, "person"));

    /// <summary>
    /// Adds the photo to a collection given by its path; the leaf gets <paramref name="creationId"/>,
    /// the parts before it ("Sets/Trip") are collection sets.
    /// </summary>
    public void AddToCollection(long photoId, string path, string creationId = Collection)
    {
        // Null at the start, so the first part sits at the top level.
        long? parent = null;
        string[] parts = path.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            // Only the last part gets creationId; every part before it is a collection set.
            string kind = i == parts.Length - 1 ? creationId : CollectionSet;
            // "parent IS $c" is used because a top-level parent is NULL, and "= NULL" never
            // matches in SQL.
            parent = Find("SELECT id_local FROM AgLibraryCollection WHERE name = $a AND creationId = $b AND parent IS $c",
                    parts[i], kind, parent)
                ?? Insert("AgLibraryCollection", ("creationId", kind), ("name", parts[i]), ("parent", parent));
        }
        // After the loop, parent is the leaf collection's id.
        Insert("AgLibraryCollectionImage", ("collection", parent), ("image", photoId));
    }

    /// <summary>
    /// Sets the photo's EXIF, given as a photographer reads it: the f-number and exposure in
    /// seconds are stored as Lightroom's APEX values (aperture = 2·log2 f, shutterSpeed = −log2 t).
    /// GPS counts as present when a latitude is given.
    /// </summary>
    public void SetExif(long photoId, string? camera = null, string? lens = null, double? fNumber = null,
        double? exposureSeconds = null, double? iso = null, double? focalLength = null, bool? flash = null,
        double? latitude = null, double? longitude = null, string? serial = null)
    {
        // The old row is removed first, so repeated calls replace the data and an image never has
        // two EXIF rows.
        Sql("DELETE FROM AgHarvestedExifMetadata WHERE image = $a", photoId);
        // APEX examples: f/4 becomes 2·log2 4 = 4, and 1/8 s becomes −log2 0.125 = 3. Null inputs
        // stay NULL.
        Insert("AgHarvestedExifMetadata", ("image", photoId),
            ("aperture", fNumber is { } f ? 2 * Math.Log2(f) : null),
            ("shutterSpeed", exposureSeconds is { } t ? -Math.Log2(t) : null),
            ("isoSpeedRating", iso), ("focalLength", focalLength), ("flashFired", flash is { } b ? (b ? 1 : 0) : null),
            ("gpsLatitude", latitude), ("gpsLongitude", longitude), ("hasGPS", latitude is null ? 0 : 1),
            ("cameraModelRef", Interned("AgInternedExifCameraModel", camera)),
            ("cameraSNRef", Interned("AgInternedExifCameraSN", serial)),
            ("lensRef", Interned("AgInternedExifLens", lens)));
    }

    /// <summary>Sets the photo's IPTC caption and title.</summary>
    public void SetIptc(long photoId, string? caption, string? title = null)
    {
        // Replaces the previous caption and title rather than adding a second row.
        Sql("DELETE FROM AgLibraryIPTC WHERE image = $a", photoId);
        Insert("AgLibraryIPTC", ("image", photoId), ("caption", caption), ("title", title));
    }

    /// <summary>Marks the photo as developed: adjustments on, and one history step at <paramref name="editTime"/>
    /// (seconds since 2001). Steps named "Import…"/"Export…" are not edits to Lightroom.</summary>
    public void SetDeveloped(long photoId, double editTime, string stepName = "Exposure")
    {
        // Nothing is deleted first, so calling it again adds another settings row and history
        // step.
        Insert("Adobe_imageDevelopSettings", ("image", photoId), ("hasDevelopAdjustmentsEx", 1));
        Insert("Adobe_libraryImageDevelopHistoryStep", ("image", photoId), ("dateCreated", editTime), ("name", stepName));
    }

    /// <summary>Records an import of the photo at <paramref name="importDate"/> ("2024-05-01T10:00:00").</summary>
    public void AddImport(long photoId, string importDate)
    {
        // Each call is a separate import row, even for the same date.
        long import = Insert("AgLibraryImport", ("importDate", importDate));
        Insert("AgLibraryImportImage", ("image", photoId), ("import", import));
    }

    /// <summary>Sets a row of Adobe_variablesTable (e.g. "Adobe_storeProviderID").</summary>
    public void SetVariable(string name, string value)
    {
        // Removing first keeps variable names unique.
        Sql("DELETE FROM Adobe_variablesTable WHERE name = $a", name);
        Insert("Adobe_variablesTable", ("id_global", Uuid()), ("name", name), ("value", value));
    }

    /// <summary>Edits the photo the way Lightroom does: a new touchTime, and the rating when given.</summary>
    public void Touch(long photoId, double touchTime, int? rating = null) =>
        Sql("UPDATE Adobe_images SET touchTime = $a, rating = COALESCE($b, rating) WHERE id_local = $c",
            touchTime, rating, photoId);

    /// <summary>Removes the photo with its links, metadata and (when no copy still uses it) its file row.</summary>
    public void Delete(long photoId)
    {
        // This must run before the Adobe_images row is deleted, or the subquery finds no rootFile.
        // The count of 1 keeps a file that a virtual copy still uses.
        Sql("""
            DELETE FROM AgLibraryFile WHERE id_local = (SELECT rootFile FROM Adobe_images WHERE id_local = $a)
                AND (SELECT COUNT(*) FROM Adobe_images WHERE rootFile = AgLibraryFile.id_local) = 1
            """, photoId);
        // Every listed table with a column named exactly "image" is cleared. A table added to
        // Tables with such a column is cleaned up here without further changes.
        foreach (string t in Tables.Where(t => t.Contains(" image ") || t.EndsWith(" image")))
        {
            Sql($"DELETE FROM {t[..t.IndexOf(' ')]} WHERE image = $a", photoId);
        }
        // The image row goes last, because the statements above look it up.
        Sql("DELETE FROM Adobe_images WHERE id_local = $a", photoId);
    }

    /// <summary>Runs raw SQL for what the helper does not cover (e.g. dropping a table);
    /// the arguments bind to $a, $b, $c… in order.</summary>
    public void Sql(string sql, params object?[] args)
    {
        // A fresh connection per call, so no handle stays open between calls.
        using var c = Open(Path);
        Exec(c, sql, Letters(args));
    }

    // ---- plumbing -------------------------------------------------------------

    private long KeywordPath(string path, string? type)
    {
        // Lightroom keeps one nameless root keyword above all others.
        long parent = _keywordRoot ??= Find("SELECT id_local FROM AgLibraryKeyword WHERE name IS NULL AND parent IS NULL")
            ?? Insert("AgLibraryKeyword", ("id_global", Uuid()));
        string[] parts = path.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            string? kind = i == parts.Length - 1 ? type : null;
            // parent is never null here, so "=" is enough. keywordType uses IS because plain
            // keywords have NULL. A plain and a person keyword with the same name stay separate
            // rows.
            parent = Find("SELECT id_local FROM AgLibraryKeyword WHERE name = $a AND parent = $b AND keywordType IS $c",
                    parts[i], parent, kind)
                ?? Insert("AgLibraryKeyword", ("id_global", Uuid()), ("name", parts[i]), ("parent", parent), ("keywordType", kind));
        }
        return parent;
    }

    private void Link(long photoId, long keyword) =>
        Insert("AgLibraryKeywordImage", ("image", photoId), ("tag", keyword));

    /// <summary>
    /// Equal values share one interned row. A null value gives a null reference and no row.
    /// </summary>
    private long? Interned(string table, string? value) => value is null ? null
        : Find($"SELECT id_local FROM {table} WHERE value = $a", value) ?? Insert(table, ("value", value));

    private long? Find(string sql, params object?[] args)
    {
        using var c = Open(Path);
        using var cmd = Command(c, sql, Letters(args));
        // A missing row or a NULL column both give null. Only an integer value is returned as an
        // id.
        return cmd.ExecuteScalar() is long id ? id : null;
    }

    private long Insert(string table, params (string Column, object? Value)[] values)
    {
        using var c = Open(Path);
        // The id comes from the shared counter on the same connection, just before the insert.
        long id = NextId(c);
        // id_local is always set explicitly. Each column binds to a parameter named after it
        // ("$name"), but the table and column names themselves are spliced into the SQL text.
        var all = values.Prepend(("id_local", id)).ToArray();
        Exec(c, $"INSERT INTO {table} ({string.Join(", ", all.Select(v => v.Item1))}) " +
                $"VALUES ({string.Join(", ", all.Select(v => "$" + v.Item1))})",
            all.Select(v => ("$" + v.Item1, v.Item2)).ToArray());
        return id;
    }

    private static long NextId(SqliteConnection c)
    {
        // Increment and read happen in one statement, so ids run 101, 102, 103…
        using var cmd = Command(c, "UPDATE Adobe_entityIDCounter SET value = value + 1 RETURNING value");
        return (long)cmd.ExecuteScalar()!;
    }

    private static SqliteConnection Open(string path)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    private static SqliteCommand Command(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // A C# null must be bound as DBNull.Value to store SQL NULL.
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return cmd;
    }

    private static void Exec(SqliteConnection c, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(c, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Arguments are named by position: ("x", 5) becomes $a = "x" and $b = 5.
    /// </summary>
    private static (string, object?)[] Letters(object?[] args) => args.Select((v, i) => ("$" + (char)('a' + i), v)).ToArray();

    /// <summary>
    /// Upper-case, like the uuids the tests use.
    /// </summary>
    private static string Uuid() => Guid.NewGuid().ToString().ToUpperInvariant();
}

/// <summary>A fresh temporary folder, deleted with everything in it on Dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>The folder's full path.</summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalderix-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A path inside the folder; "/" in <paramref name="relative"/> becomes the platform separator.</summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

    /// <summary>
    /// Deletion errors are swallowed, so a file still held open leaves the folder behind instead of
    /// failing the test.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
