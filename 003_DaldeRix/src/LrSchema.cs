using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace com.dalderix.Catalog;

/// <summary>
/// Checks that a Lightroom catalog has the tables/columns the sync needs.
/// Lightroom changes its schema between versions, so check before reading blindly.
/// </summary>
public static class LrSchema {
  // tables we read directly as SQL
  public static readonly IReadOnlyDictionary<string, string[]> Required = new Dictionary<string, string[]> {
    ["Adobe_images"] = new[] {
      "id_local", "id_global", "rootFile", "touchTime", "rating", "pick", "colorLabels",
      "captureTime", "fileFormat", "fileWidth", "fileHeight", "orientation", "masterImage", "copyName"
    },
    ["AgLibraryFile"] = new[] { "id_local", "id_global", "baseName", "extension", "folder", "sidecarExtensions" },
    ["AgLibraryFolder"] = new[] { "id_local", "id_global", "pathFromRoot", "rootFolder" },
    ["AgLibraryRootFolder"] = new[] { "id_local", "id_global", "absolutePath", "name" },
    ["AgLibraryKeyword"] = new[] { "id_local", "id_global", "name", "parent" },
    ["AgLibraryKeywordImage"] = new[] { "image", "tag" },
    ["AgLibraryCollection"] = new[] { "id_local", "creationId", "name", "parent" },
    ["AgLibraryCollectionImage"] = new[] { "collection", "image" },
    ["AgHarvestedExifMetadata"] = new[] {
      "image", "aperture", "shutterSpeed", "isoSpeedRating", "focalLength", "flashFired",
      "gpsLatitude", "gpsLongitude", "hasGPS", "cameraModelRef", "cameraSNRef", "lensRef"
    },
    ["AgInternedExifCameraModel"] = new[] { "id_local", "value" },
    ["AgInternedExifLens"] = new[] { "id_local", "value" },
  };

  // missing = just skip the feature, don't fail
  public static readonly IReadOnlyDictionary<string, string[]> Optional = new Dictionary<string, string[]> {
    ["AgInternedExifCameraSN"] = new[] { "id_local", "value" },
    ["AgLibraryIPTC"] = new[] { "image", "caption" },
    ["Adobe_variablesTable"] = new[] { "name", "value" },
    ["Adobe_imageDevelopSettings"] = new[] { "image", "hasDevelopAdjustmentsEx" },
    ["AgLibraryImport"] = new[] { "id_local", "importDate" },
    ["AgLibraryImportImage"] = new[] { "image", "import" },
    ["Adobe_libraryImageDevelopHistoryStep"] = new[] { "image", "dateCreated", "name" },
  };

  /// <summary>
  /// Problems are collected rather than thrown, leaving the decision to the caller. For example, a
  /// catalog without AgLibraryIPTC gives the warning "optional table AgLibraryIPTC", keeps
  /// IsCompatible true and sets HasIptcTitle false.
  /// </summary>
  public static SchemaCheckResult Check(SqliteConnection conn) {
    var missing = new List<string>();
    var optionalMissing = new List<string>();
    // Case-insensitive, matching how Columns compares names.
    var presentOptional = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Each entry is either "table X" for an absent table or "X.col" for each absent column.
    foreach (var (table, cols) in Required)
      missing.AddRange(MissingColumns(conn, table, cols));

    foreach (var (table, cols) in Optional) {
      var gap = MissingColumns(conn, table, cols);
      // An optional table counts as present only when all its listed columns exist; a partial
      // match is treated as absent, with each gap prefixed "optional ".
      if (gap.Count == 0) presentOptional.Add(table);
      else optionalMissing.AddRange(gap.Select(x => "optional " + x));
    }

    // person detection depends on one specific column, so check it on its own
    var personFlag = Columns(conn, "AgLibraryKeyword").Contains("keywordType");
    // AgLibraryKeyword is itself required, so only this one column is optional; without it
    // HasKeywordType is false.
    if (!personFlag) optionalMissing.Add("optional AgLibraryKeyword.keywordType (person keywords can't be told apart)");

    // title is only looked for when the IPTC table already passed its image and caption check.
    var iptcTitle = presentOptional.Contains("AgLibraryIPTC") && Columns(conn, "AgLibraryIPTC").Contains("title");
    // Read only when the variables table passed its check, since the query would otherwise fail on
    // a missing table.
    var version = presentOptional.Contains("Adobe_variablesTable") ? ReadVariable(conn, "Adobe_DBVersion") : null;

    return new SchemaCheckResult(
      IsCompatible: missing.Count == 0,
      Missing: missing,
      Warnings: optionalMissing,
      DbVersion: version,
      OptionalTablesPresent: presentOptional,
      HasIptcTitle: iptcTitle,
      HasKeywordType: personFlag
    );
  }

  private static List<string> MissingColumns(SqliteConnection conn, string table, string[] cols) {
    var present = Columns(conn, table);
    if (present.Count == 0) return new List<string> { "table " + table };
    return cols.Where(c => !present.Contains(c)).Select(c => $"{table}.{c}").ToList();
  }

  private static HashSet<string> Columns(SqliteConnection conn, string table) {
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT name FROM pragma_table_info($t)";
    cmd.Parameters.AddWithValue("$t", table);
    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    using var r = cmd.ExecuteReader();
    while (r.Read()) set.Add(r.GetString(0));
    return set;
  }

  public static string? ReadVariable(SqliteConnection conn, string name) {
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT value FROM Adobe_variablesTable WHERE name = $n LIMIT 1";
    cmd.Parameters.AddWithValue("$n", name);
    // Yields null when no row matches or when the stored value is not text.
    return cmd.ExecuteScalar() as string;
  }

  // ---- SQL ----------------------------------------------------------------

  public const string RegularCollectionCreationId = "com.adobe.ag.library.collection";
  public const string QuickCollectionName = "quick collection";
  public const string PersonKeywordType = "person";

  // An image counts as changed when touched after $since, or when its uuid is listed in $include.
  // $include is a JSON array of uuids read with json_each, because a dynamically built
  // IN list would hit SQLITE_MAX_VARIABLE_NUMBER on a large set.

  internal const string ChangedImagesFilter =
    "($since IS NULL OR i.touchTime > $since OR i.id_global IN (SELECT value FROM json_each($include)))";

  /// <summary>
  /// With $since NULL the filter passes every image. LEFT JOINs keep images whose file, folder or
  /// root rows are missing, with those columns NULL. masterUuid turns masterImage into the master's
  /// uuid and is NULL when there is no master. Ordering by touchTime and then id_local gives a
  /// stable order when times tie.
  /// </summary>
  internal const string SelectImages = @"SELECT i.id_local, i.id_global, i.touchTime, i.captureTime, i.rating, i.pick, i.colorLabels,
       i.fileFormat, i.fileWidth, i.fileHeight, i.orientation, i.copyName,
       m.id_global AS masterUuid,
       f.baseName, f.extension, f.sidecarExtensions,
       fo.pathFromRoot, rf.name AS rootName
FROM Adobe_images i
LEFT JOIN Adobe_images m ON m.id_local = i.masterImage
LEFT JOIN AgLibraryFile f ON f.id_local = i.rootFile
LEFT JOIN AgLibraryFolder fo ON fo.id_local = f.folder
LEFT JOIN AgLibraryRootFolder rf ON rf.id_local = fo.rootFolder
WHERE " + ChangedImagesFilter + @"
ORDER BY i.touchTime, i.id_local";

  // {0} = the serial column (AgInternedExifCameraSN.value, or NULL when the table is absent),
  // {1} = an optional join for it, so the column list stays identical either way
  internal const string SelectExif = @"SELECT e.image, e.aperture, e.shutterSpeed, e.isoSpeedRating, e.focalLength, e.flashFired,
       e.hasGPS, e.gpsLatitude, e.gpsLongitude, cm.value AS camera, l.value AS lens, {0} AS serial
FROM AgHarvestedExifMetadata e
JOIN Adobe_images i ON i.id_local = e.image
LEFT JOIN AgInternedExifCameraModel cm ON cm.id_local = e.cameraModelRef
LEFT JOIN AgInternedExifLens l ON l.id_local = e.lensRef
{1}
WHERE " + ChangedImagesFilter;

  /// <summary>
  /// Supplies the "sn" alias that {1} needs when the serial table exists.
  /// </summary>
  internal const string SerialJoin = "LEFT JOIN AgInternedExifCameraSN sn ON sn.id_local = e.cameraSNRef";

  // all keywords, regardless of touchTime
  // {0} = the person flag column (NULL when missing)
  internal const string SelectAllKeywords =
    "SELECT id_local, name, parent, {0} FROM AgLibraryKeyword";

  /// <summary>
  /// Links come only for changed images, while keywords themselves are read in full, so every
  /// linked tag id can be looked up.
  /// </summary>
  internal const string SelectKeywordLinks = @"SELECT ki.image, ki.tag
FROM AgLibraryKeywordImage ki
JOIN Adobe_images i ON i.id_local = ki.image
WHERE " + ChangedImagesFilter;

  /// <summary>
  /// Reads every collection with no parameters, the same way keywords are read.
  /// </summary>
  internal const string SelectAllCollections =
    "SELECT id_local, name, parent, creationId FROM AgLibraryCollection";

  internal const string SelectCollectionLinks = @"SELECT ci.image, ci.collection
FROM AgLibraryCollectionImage ci
JOIN Adobe_images i ON i.id_local = ci.image
WHERE " + ChangedImagesFilter;

  /// <summary>
  /// NULL flags count as 0, and MAX picks 1 if any settings row for the image has a positive flag;
  /// rows NULL and 1 give 1.
  /// </summary>
  internal const string SelectDevelopEdited = @"SELECT ds.image, MAX(COALESCE(ds.hasDevelopAdjustmentsEx, 0)) > 0
FROM Adobe_imageDevelopSettings ds
JOIN Adobe_images i ON i.id_local = ds.image
WHERE " + ChangedImagesFilter + @"
GROUP BY ds.image";

  // MIN(): an image can be in more than one import (e.g. imported twice)
  internal const string SelectImportDates = @"SELECT x.image, MIN(imp.importDate)
FROM AgLibraryImportImage x
JOIN AgLibraryImport imp ON imp.id_local = x.import
JOIN Adobe_images i ON i.id_local = x.image
WHERE " + ChangedImagesFilter + @"
GROUP BY x.image";

  // import and export steps don't count as edits
  internal const string SelectDevelopEditTimes = @"SELECT h.image, MAX(h.dateCreated)
FROM Adobe_libraryImageDevelopHistoryStep h
JOIN Adobe_images i ON i.id_local = h.image
WHERE " + ChangedImagesFilter + @"
  AND COALESCE(h.name, '') NOT LIKE 'Import%' AND COALESCE(h.name, '') NOT LIKE 'Export%'
GROUP BY h.image";

  // {0} = the title column (AgLibraryIPTC.title exists in newer catalogs), NULL otherwise.
  // Column order is always image, caption, title.
  internal const string SelectIptc = @"SELECT p.image, p.caption, {0} AS title
FROM AgLibraryIPTC p
JOIN Adobe_images i ON i.id_local = p.image
WHERE " + ChangedImagesFilter;

  /// <summary>
  /// This and the following queries are unfiltered and take no parameters, covering every image.
  /// </summary>
  internal const string SelectAllUuids = "SELECT id_global FROM Adobe_images";

  /// <summary>
  /// Returns the image uuid rather than id_local, unlike SelectCollectionLinks.
  /// </summary>
  internal const string SelectAllCollectionLinks = @"SELECT i.id_global, ci.collection
FROM AgLibraryCollectionImage ci
JOIN Adobe_images i ON i.id_local = ci.image";

  /// <summary>
  /// Same shape as SelectAllCollectionLinks, keyed by uuid.
  /// </summary>
  internal const string SelectAllKeywordLinks = @"SELECT i.id_global, ki.tag
FROM AgLibraryKeywordImage ki
JOIN Adobe_images i ON i.id_local = ki.image";

  /// <summary>
  /// Inner JOINs drop images lacking a file, folder or root-folder row, unlike the LEFT JOINs in
  /// SelectImages.
  /// </summary>
  internal const string SelectFileLocations = @"SELECT i.id_global, rf.absolutePath, fo.pathFromRoot, f.baseName, f.extension, i.fileFormat, i.masterImage, i.id_local, i.touchTime, i.orientation, i.captureTime
FROM Adobe_images i
JOIN AgLibraryFile f ON f.id_local = i.rootFile
JOIN AgLibraryFolder fo ON fo.id_local = f.folder
JOIN AgLibraryRootFolder rf ON rf.id_local = fo.rootFolder";

  /// <summary>
  /// On an empty Adobe_images table this gives 0 and NULL.
  /// </summary>
  internal const string SelectStats = "SELECT COUNT(*), MAX(touchTime) FROM Adobe_images";
}
