/*
 * Reads a catalog snapshot's SQLite tables into plain records through one shared connection,
 * running one query per shape. Each query's reader is drained before the next query starts.
 * Keyword and collection trees are loaded once and turned into slash-joined paths in memory by
 * BuildPaths. The per-image side tables (links, EXIF, IPTC, edit flag, import and edit times) are
 * read into maps keyed by the image's local id, then attached to the rows of the main image query.
 * Every side query repeats the same since-or-include filter. The include list lives in a field
 * that ReadChanges sets and Cmd binds to every later query, so it must be set before those queries
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using com.dalderix.Core;
using Microsoft.Data.Sqlite;

namespace com.dalderix.Catalog;

// Purely read-only extraction of a snapshot's relational tables into PhotoRecords.
// One batched pass per shape — a handful of queries, no RPC round-trips.
public sealed class CatalogReader
{
    // Lightroom timestamps count seconds from 2001-01-01 UTC.
    private static readonly DateTimeOffset LightroomEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Taken from the snapshot and never disposed here; every command below is created on it.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Decides which optional tables and columns the SQL may reference, so queries swap in NULL or
    /// skip joins when something is absent.
    /// </summary>
    private readonly SchemaCheckResult _schema;
    /// <summary>
    /// JSON array of uuids bound as $include. With the default empty array, json_each yields no
    /// rows, so the include clause matches nothing. The value stays in place across calls until
    /// ReadChanges replaces it.
    /// </summary>
    private string _include = "[]";

    internal CatalogReader(CatalogSnapshot snapshot)
    {
        _conn = snapshot.Connection;
        _schema = snapshot.Schema;
    }

    /// <summary>
    /// COUNT(*) always yields exactly one row, so Read() needs no check. On an empty table the
    /// count is 0 and MAX is NULL, which leaves MaxTouchTime null.
    /// </summary>
    public CatalogInfo ReadInfo()
    {
        string? store = _schema.OptionalTablesPresent.Contains("Adobe_variablesTable")
            ? LrSchema.ReadVariable(_conn, "Adobe_storeProviderID")
            : null;
        using var cmd = Cmd("SELECT COUNT(*), MAX(touchTime) FROM Adobe_images");
        using var r = cmd.ExecuteReader();
        r.Read();
        return new CatalogInfo(
            StoreProviderId: store,
            DbVersion: _schema.DbVersion,
            TotalPhotos: r.GetInt32(0),
            MaxTouchTime: r.IsDBNull(1) ? null : r.GetDouble(1));
    }

    // uuid → file location for the *whole* catalog; the caller deletes the snapshot as soon as it returns.
    public Dictionary<string, PhotoFileLocation> ReadFileLocations()
    {
        // Keys ignore case, so a lookup by uuid in either case finds the entry. If two rows share
        // an id_global, the later row overwrites the earlier one.
        var map = new Dictionary<string, PhotoFileLocation>(StringComparer.OrdinalIgnoreCase);

        // Passing null matches every image, because $since IS NULL is true. The result is null
        // when the develop-settings table is absent, which makes Edited null (unknown) rather than
        // false.
        var edited = ReadEdited(null);
        // Inner joins mean an image lacking a file, folder or root-folder row is missing from the
        // map, unlike the LEFT JOINs in ReadChanges.
        const string sql = """
SELECT i.id_global, rf.absolutePath, fo.pathFromRoot, f.baseName, f.extension,
       i.fileFormat, i.masterImage, i.id_local, i.touchTime, i.orientation, i.captureTime,
       rf.id_local AS rootId, f.id_local AS fileId
FROM Adobe_images i
JOIN AgLibraryFile f ON f.id_local = i.rootFile
JOIN AgLibraryFolder fo ON fo.id_local = f.folder
JOIN AgLibraryRootFolder rf ON rf.id_local = fo.rootFolder
""";
        using var cmd = Cmd(sql);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Null path pieces become empty strings, so Path.Combine never receives null.
            string rootPath = Str(r, 1) ?? "";
            string relPath = Str(r, 2) ?? "";                  // e.g. "2025/01/01/"
            string baseName = Str(r, 3) ?? "";                  // e.g. "User1_571"
            string? ext = Str(r, 4);
            // A null or empty extension gives the bare base name, with no trailing dot.
            string fileName = string.IsNullOrEmpty(ext) ? baseName : $"{baseName}.{ext}";
            // Path.Combine so a POSIX catalog on Windows (rootPath uses '/', relPath uses '/')
            // still yields a properly separator-joined AbsolutePath. GetFullPath normalises the alt
            // separators Combine leaves for the foreign platform.
            string abs = Path.GetFullPath(Path.Combine(
                rootPath,
                relPath.Replace('/', Path.DirectorySeparatorChar),
                fileName));
            // The third argument is true whenever masterImage is set, and a NULL touchTime becomes
            // 0. RelPath is the folder path plus file name with forward slashes and no leading
            // slash: "a/b/" plus "x.dng" gives "a/b/x.dng".
            map[r.GetString(0)] = new PhotoFileLocation(abs, Str(r, 5), !r.IsDBNull(6), r.GetInt64(7),
                r.IsDBNull(8) ? 0 : r.GetDouble(8), Str(r, 9))
            {
                RootPath = rootPath.TrimEnd('/', '\\'),
                RelPath = (relPath + fileName).Replace('\\', '/').TrimStart('/'),
                CaptureTime = ParseCaptureTime(Str(r, 10)),
                Edited = edited is not null ? edited.Contains(r.GetInt64(7)) : null,
                RootFolderLocalId = r.GetInt64(11),
                FileLocalId = r.GetInt64(12),
            };
        }
        return map;
    }

    /// <summary>
    /// The set ignores case, so ids differing only in letter case collapse to one entry.
    /// </summary>
    public HashSet<string> ReadAllUuids()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = Cmd("SELECT id_global FROM Adobe_images");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(0)) ids.Add(r.GetString(0));  // never GetString(0) directly — it throws InvalidCastException on NULL instead of returning null
        return ids;
    }

    // An unattributable path would make a sync plan non-idempotent, so only genuine folder collections.
    private Dictionary<long, string> OrdinaryCollectionPaths()
    {
        // Passing a creation id keeps only collections whose creationId equals it. The kinds
        // output is not needed here.
        var paths = BuildPaths("SELECT id_local, name, parent, creationId FROM AgLibraryCollection",
            "com.adobe.ag.library.collection", out _);
        // Compares the full joined path, so only a top-level collection with that name is dropped;
        // a nested "x/quick collection" stays.
        return paths.Where(c => !string.Equals(c.Value, "quick collection", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(c => c.Key, c => c.Value);
    }

    /// <summary>
    /// Produces one short hash per photo over its collection, keyword and person memberships, so a
    /// change in membership changes the hash. Photos with no memberships are absent from the
    /// result.
    /// </summary>
    public Dictionary<string, string> ReadMembershipFingerprints()
    {
        var paths = OrdinaryCollectionPaths();
        // Without the keywordType column the fourth field is NULL, so every kind is null and every
        // keyword is prefixed "k:".
        var keywords = BuildPaths(
            $"SELECT id_local, name, parent, {(_schema.HasKeywordType ? "keywordType" : "NULL")} FROM AgLibraryKeyword",
            null, out var kinds);
        var byPhoto = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Prefix each token by kind — a keyword and a collection may share the same leaf name.
        void Scan(string sql, Dictionary<long, string> pathMap, Func<long, string> prefix)
        {
            using var cmd = Cmd(sql);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Skips rows with a NULL uuid or target, and targets missing from the path map,
                // such as collections filtered out above.
                if (r.IsDBNull(0) || r.IsDBNull(1) || !pathMap.TryGetValue(r.GetInt64(1), out var path)) continue;
                var uuid = r.GetString(0);
                if (!byPhoto.TryGetValue(uuid, out var list)) byPhoto[uuid] = list = [];
                list.Add(prefix(r.GetInt64(1)) + path);
            }
        }
        // Collections always get the "c:" prefix, while keywords get "p:" or "k:" depending on
        // their kind.
        Scan("SELECT i.id_global, ci.collection\nFROM AgLibraryCollectionImage ci\nJOIN Adobe_images i ON i.id_local = ci.image",
            paths, _ => "c:");
        Scan("SELECT i.id_global, ki.tag\nFROM AgLibraryKeywordImage ki\nJOIN Adobe_images i ON i.id_local = ki.image",
            keywords, id => kinds.GetValueOrDefault(id) == "person" ? "p:" : "k:");

        // Keys are uppercased and tokens are deduplicated and sorted ordinally before hashing, so
        // row order and case do not change the result. For example, tokens "k:a/b" and "c:x" hash
        // the text "c:x\nk:a/b". Only the first 16 hex characters (64 bits) of the lowercase
        // SHA-256 are kept.
        return byPhoto.ToDictionary(p => p.Key.ToUpperInvariant(), p =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join('\n', p.Value.Distinct().Order(StringComparer.Ordinal))))).Substring(0, 16));
    }

    // null = diff everything; otherwise changed rows plus link sets fetched for those uuids only.
    public CatalogChanges ReadChanges(double? sinceTouchTime, IReadOnlyCollection<string>? alsoInclude = null)
    {
        // Must run before any Cmd in this call. A null or empty list resets the field to "[]",
        // which stops a previous call's uuids from leaking into this one.
        _include = alsoInclude is { Count: > 0 } ? JsonSerializer.Serialize(alsoInclude) : "[]";
        var keywordPaths = BuildPaths(
            $"SELECT id_local, name, parent, {(_schema.HasKeywordType ? "keywordType" : "NULL")} FROM AgLibraryKeyword",
            null, out var kinds);
        // Keywords whose kind is "person" are moved out of the keyword map into a separate people
        // map. People keep only the last path segment, so "a/b" becomes "b".
        var personIds = kinds.Where(k => k.Value == "person").Select(k => k.Key).ToHashSet();
        var keywords = keywordPaths.Where(k => !personIds.Contains(k.Key)).ToDictionary(k => k.Key, k => k.Value);
        var people = keywordPaths.Where(k => personIds.Contains(k.Key)).ToDictionary(k => k.Key, k => k.Value.Split('/').Last());
        var collectionPaths = OrdinaryCollectionPaths();
        // The keyword and people reads use the same SQL and differ only in the path map. Each tag
        // id sits in exactly one of the two maps, so each link lands in exactly one list.
        var keywordLinks = ReadLinks(
            "SELECT ki.image, ki.tag\nFROM AgLibraryKeywordImage ki\nJOIN Adobe_images i ON i.id_local = ki.image\nWHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))",
            sinceTouchTime, keywords);
        var peopleLinks = ReadLinks(
            "SELECT ki.image, ki.tag\nFROM AgLibraryKeywordImage ki\nJOIN Adobe_images i ON i.id_local = ki.image\nWHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))",
            sinceTouchTime, people);
        var collectionLinks = ReadLinks(
            "SELECT ci.image, ci.collection\nFROM AgLibraryCollectionImage ci\nJOIN Adobe_images i ON i.id_local = ci.image\nWHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))",
            sinceTouchTime, collectionPaths);
        // The side reads below use the same filter as the main query, so their maps cover the same
        // images, keyed by id_local.
        var exif = ReadExif(sinceTouchTime);
        var iptc = ReadIptc(sinceTouchTime);
        var edited = ReadEdited(sinceTouchTime);
        var imports = ReadImportDates(sinceTouchTime);
        var developEdits = ReadDevelopEditTimes(sinceTouchTime);

        var rows = new List<PhotoRecord>();
        // Starts at the input value, so an empty result returns since unchanged. When since is
        // null, the first row sets it.
        double? maxSeen = sinceTouchTime;
        // LEFT JOINs keep images that lack file or folder rows, leaving those fields null. The
        // ordering by touchTime and then id_local makes the row order repeatable.
        const string sql = """
SELECT i.id_local, i.id_global, i.touchTime, i.captureTime, i.rating, i.pick, i.colorLabels,
       i.fileFormat, i.fileWidth, i.fileHeight, i.orientation, i.copyName,
       m.id_global AS masterUuid,
       f.baseName, f.extension, f.sidecarExtensions,
       fo.pathFromRoot, rf.name AS rootName
FROM Adobe_images i
LEFT JOIN Adobe_images m ON m.id_local = i.masterImage
LEFT JOIN AgLibraryFile f ON f.id_local = i.rootFile
LEFT JOIN AgLibraryFolder fo ON fo.id_local = f.folder
LEFT JOIN AgLibraryRootFolder rf ON rf.id_local = fo.rootFolder
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
ORDER BY i.touchTime, i.id_local
""";
        using var cmd = Cmd(sql, sinceTouchTime);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long id = r.GetInt64(0);
            // A NULL touchTime counts as 0 both here and when updating maxSeen.
            double touch = r.IsDBNull(2) ? 0 : r.GetDouble(2);
            if (!maxSeen.HasValue || touch > maxSeen.Value) maxSeen = touch;
            var baseName = Str(r, 13); var ext = Str(r, 14);
            // When the photo has no IPTC row, text stays at its default (null, null), so Caption
            // and Title become null.
            iptc.TryGetValue(id, out var text);
            // Rating is rounded (3.6 gives 4). Pick is reduced to its sign, so 0.5 gives 1 and -2
            // gives -1. Width and Height are truncated toward zero.
            rows.Add(new PhotoRecord
            {
                Uuid = r.GetString(1),
                TouchTime = touch,
                CaptureTime = ParseCaptureTime(Str(r, 3)),
                Rating = r.IsDBNull(4) ? null : (int)Math.Round(r.GetDouble(4)),
                Pick = r.IsDBNull(5) ? 0 : Math.Sign(r.GetDouble(5)),
                ColorLabel = NullIfEmpty(Str(r, 6)),
                FileFormat = Str(r, 7),
                Width = r.IsDBNull(8) ? null : (int)r.GetDouble(8),
                Height = r.IsDBNull(9) ? null : (int)r.GetDouble(9),
                Orientation = Str(r, 10),
                CopyName = NullIfEmpty(Str(r, 11)),
                MasterUuid = Str(r, 12),
                FileName = baseName is null ? null : (string.IsNullOrEmpty(ext) ? baseName : $"{baseName}.{ext}"),
                SidecarExtensions = NullIfEmpty(Str(r, 15)),
                FolderPath = Str(r, 16),
                RootFolderName = Str(r, 17),
                Keywords = keywordLinks.TryGetValue(id, out var k) ? k : [],
                People = peopleLinks.TryGetValue(id, out var pe) ? pe : [],
                Collections = collectionLinks.TryGetValue(id, out var c) ? c : [],
                Exif = exif.GetValueOrDefault(id),
                Caption = NullIfEmpty(text.Caption),
                Title = NullIfEmpty(text.Title),
                Edited = edited is not null ? edited.Contains(id) : null,
                ImportedAt = imports.TryGetValue(id, out var im) ? im : null,
                DevelopEditedAt = developEdits.TryGetValue(id, out var de) ? de : null,
            });
        }
        return new CatalogChanges(rows, maxSeen);
    }

    /// <summary>
    /// Without the serial-number table the SQL selects NULL and skips that join, so column 11
    /// always exists.
    /// </summary>
    private Dictionary<long, ExifInfo> ReadExif(double? since)
    {
        bool hasSn = _schema.OptionalTablesPresent.Contains("AgInternedExifCameraSN");
        string sql = $"""
SELECT e.image, e.aperture, e.shutterSpeed, e.isoSpeedRating, e.focalLength, e.flashFired,
       e.hasGPS, e.gpsLatitude, e.gpsLongitude, cm.value AS camera, l.value AS lens, {(hasSn ? "sn.value" : "NULL")} AS serial
FROM AgHarvestedExifMetadata e
JOIN Adobe_images i ON i.id_local = e.image
LEFT JOIN AgInternedExifCameraModel cm ON cm.id_local = e.cameraModelRef
LEFT JOIN AgInternedExifLens l ON l.id_local = e.lensRef
{(hasSn ? "LEFT JOIN AgInternedExifCameraSN sn ON sn.id_local = e.cameraSNRef" : "")}
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
""";
        var map = new Dictionary<long, ExifInfo>();
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // exposure = 2^-shutterSpeed and FNumber = 2^(aperture/2) — conversions happen here.
            bool gps = !r.IsDBNull(6) && r.GetDouble(6) != 0;
            map[r.GetInt64(0)] = new ExifInfo
            {
                FNumber = r.IsDBNull(1) ? null : Math.Round(Math.Pow(2, r.GetDouble(1) / 2), 1),
                ExposureSeconds = r.IsDBNull(2) ? null : Math.Pow(2, -r.GetDouble(2)),
                Iso = !r.IsDBNull(3) && r.GetDouble(3) > 0 ? r.GetDouble(3) : null,
                FocalLength = Dbl(r, 4),
                FlashFired = r.IsDBNull(5) ? null : r.GetDouble(5) != 0,
                Latitude = gps ? Dbl(r, 7) : null,
                Longitude = gps ? Dbl(r, 8) : null,
                CameraModel = Str(r, 9),
                Lens = Str(r, 10),
                CameraSerial = Str(r, 11),
            };
        }
        return map;
    }

    /// <summary>
    /// Returns null when the table is absent, so callers can tell "unknown" from "not edited". MAX
    /// over the group marks an image as edited if any of its settings rows has a positive flag, and
    /// only edited images enter the set.
    /// </summary>
    private HashSet<long>? ReadEdited(double? since)
    {
        if (!_schema.OptionalTablesPresent.Contains("Adobe_imageDevelopSettings")) return null;
        const string sql = """
SELECT ds.image, MAX(COALESCE(ds.hasDevelopAdjustmentsEx, 0)) > 0
FROM Adobe_imageDevelopSettings ds
JOIN Adobe_images i ON i.id_local = ds.image
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
GROUP BY ds.image
""";
        var set = new HashSet<long>();
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (!r.IsDBNull(1) && r.GetInt64(1) != 0) set.Add(r.GetInt64(0));
        return set;
    }

    // Import events. AgLibraryImportImage.image is MANY-to-many (a re-import adds association
    // rows), so the photo's import time is MIN(importDate). Empty dict (not null)
    // when the import tables are absent.
    private Dictionary<long, DateTimeOffset> ReadImportDates(double? since)
    {
        // The dictionary is returned empty when either import table is missing, since the query
        // needs both.
        var dict = new Dictionary<long, DateTimeOffset>();
        if (!_schema.OptionalTablesPresent.Contains("AgLibraryImport")
            || !_schema.OptionalTablesPresent.Contains("AgLibraryImportImage")) return dict;
        const string sql = """
SELECT x.image, MIN(imp.importDate)
FROM AgLibraryImportImage x
JOIN AgLibraryImport imp ON imp.id_local = x.import
JOIN Adobe_images i ON i.id_local = x.image
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
GROUP BY x.image
""";
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var s = Str(r, 1);
            // Str renders whatever storage class the column holds as text. Values that are blank
            // or fail to parse are skipped, and a value without an offset is read as UTC.
            if (s is { Length: > 0 } && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
                dict[r.GetInt64(0)] = dt;
        }
        return dict;
    }

    // Last develop-edit time per image — MAX(dateCreated) over Adobe_libraryImageDevelopHistoryStep,
    // ignoring import and export steps; empty when the table is absent.
    private Dictionary<long, DateTimeOffset> ReadDevelopEditTimes(double? since)
    {
        var dict = new Dictionary<long, DateTimeOffset>();
        if (!_schema.OptionalTablesPresent.Contains("Adobe_libraryImageDevelopHistoryStep")) return dict;
        // SQLite LIKE is case-insensitive for ASCII, so names such as "import…" are excluded too.
        // A NULL name is coalesced to '' and therefore still counts as an edit.
        const string sql = """
SELECT h.image, MAX(h.dateCreated)
FROM Adobe_libraryImageDevelopHistoryStep h
JOIN Adobe_images i ON i.id_local = h.image
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
  AND COALESCE(h.name, '') NOT LIKE 'Import%' AND COALESCE(h.name, '') NOT LIKE 'Export%'
GROUP BY h.image
""";
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(1)) dict[r.GetInt64(0)] = LightroomEpoch.AddSeconds(r.GetDouble(1));
        return dict;
    }

    private Dictionary<long, (string? Caption, string? Title)> ReadIptc(double? since)
    {
        // The dictionary is returned empty when the IPTC table is absent. Without a title column
        // the SQL selects NULL, so Title comes back null.
        var dict = new Dictionary<long, (string?, string?)>();
        if (!_schema.OptionalTablesPresent.Contains("AgLibraryIPTC")) return dict;
        string sql = $"""
SELECT p.image, p.caption, {(_schema.HasIptcTitle ? "p.title" : "NULL")} AS title
FROM AgLibraryIPTC p
JOIN Adobe_images i ON i.id_local = p.image
WHERE ($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))
""";
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetInt64(0)] = (Str(r, 1), Str(r, 2));
        return dict;
    }

    // Materialized path built by walking parent links in memory.
    private Dictionary<long, string> BuildPaths(string sql, string? leafCreationId, out Dictionary<long, string> kinds)
    {
        // Holds id → (name, parent, fourth column). The fourth column is a creation id for
        // collections or a kind for keywords, and becomes null when the SQL selects only three
        // columns.
        var raw = new Dictionary<long, (string Name, long? Parent, string? CreationId)>();
        using (var cmd = Cmd(sql))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                raw[r.GetInt64(0)] = (Str(r, 1)!, r.IsDBNull(2) ? null : r.GetInt64(2), r.FieldCount > 3 ? Str(r, 3) : null);
        // Includes every row, even nameless ones that get no path below.
        kinds = raw.ToDictionary(n => n.Key, n => n.Value.CreationId);

        var result = new Dictionary<long, string>();
        foreach (var (id, node) in raw)
        {
            // The CreationId test applies to the listed row only, never to its ancestors.
            if (string.IsNullOrEmpty(node.Name) || (leafCreationId is not null && node.CreationId != leafCreationId)) continue;
            var stack = new List<string>();
            // The walk stops at a NULL parent, at a parent id not loaded, or after 64 steps, so a
            // parent cycle ends instead of looping. Nameless ancestors add no segment, so leaf "b"
            // under "a" under an unnamed root gives "a/b".
            long? p = id; int guard = 0;
            while (p is not null && raw.TryGetValue(p.Value, out var n))
            {
                if (guard++ >= 64) break;
                if (!string.IsNullOrEmpty(n.Name)) stack.Add(n.Name);
                p = n.Parent;
            }
            stack.Reverse();
            result[id] = string.Join('/', stack);
        }
        return result;
    }

    /// <summary>
    /// Maps each image to the distinct paths of its linked tags or collections, sorted ignoring
    /// case. Targets not in the path map are dropped, so the map decides which links survive.
    /// </summary>
    private Dictionary<long, List<string>> ReadLinks(string sql, double? since, Dictionary<long, string> paths)
    {
        var dict = new Dictionary<long, List<string>>();
        using var cmd = Cmd(sql, since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.IsDBNull(1) || !paths.TryGetValue(r.GetInt64(1), out var path)) continue;
            long imageId = r.GetInt64(0);
            if (!dict.TryGetValue(imageId, out var list)) dict[imageId] = list = [];
            if (!list.Contains(path)) list.Add(path);
        }
        foreach (var list in dict.Values) list.Sort(StringComparer.OrdinalIgnoreCase);
        return dict;
    }

    // Per-call command: readers are consumed before the next query on this shared connection.
    private SqliteCommand Cmd(string sql, double? since = null)
    {
        var c = _conn.CreateCommand();
        c.CommandText = sql;
        // Parameters are added only when the SQL names them. A null since binds DBNull, making
        // "$since IS NULL" true so every row matches.
        if (sql.Contains("$since")) c.Parameters.AddWithValue("$since", since is { } v ? v : DBNull.Value);
        if (sql.Contains("$include")) c.Parameters.AddWithValue("$include", _include);
        return c;
    }

    /// <summary>
    /// Converts any stored value, numbers included, to invariant-culture text, and maps NULL to
    /// null.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
    private static double? Dbl(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
    /// <summary>
    /// Whitespace-only text counts as empty and becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // Catalog timestamps are ISO-8601 with an explicit offset ("2025-08-17T16:28:32+04:00"); absent
    // offsets are treated as UTC, and unparseable strings fall back to null.
    public static DateTimeOffset? ParseCaptureTime(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Date-only text of ten characters or fewer is never treated as having an offset.
        // Otherwise a trailing 'Z' or a '+'/'-' after index 10 counts as an offset. In
        // "yyyy-MM-ddTHH:mm:ss" the last '-' is at index 7, so no offset is found and
        // AssumeUniversal applies.
        bool explicitOffset = s.Length > 10 && (s.EndsWith('Z') || s.LastIndexOfAny(['+', '-']) > 10);
        var style = DateTimeStyles.AllowWhiteSpaces | (explicitOffset ? DateTimeStyles.None : DateTimeStyles.AssumeUniversal);
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, style, out var dt) ? dt : null;
    }
}
