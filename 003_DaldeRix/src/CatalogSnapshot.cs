/*
 * Makes a private, read-only copy of a Lightroom catalog so the sync can query it without touching
 * the live file. Create refuses when the lock detector reports Lightroom open, unless that is
 * allowed. It then copies the database and any write-ahead log into a fresh random folder and
 * folds the log into the copy. Finally it reopens the copy read-only and checks its schema. Any
 * failure along the way closes the connection and deletes the folder. The returned object owns
 * both the connection and the folder, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace com.dalderix.Catalog;

public sealed class CatalogSnapshot : IDisposable {
  /// <summary>
  /// The per-snapshot folder; Dispose deletes it recursively, so anything else placed inside is
  /// lost with it.
  /// </summary>
  private readonly string _dir;

  public string SourcePath { get; }
  public string SnapshotPath { get; }
  public SqliteConnection Connection { get; }
  public SchemaCheckResult Schema { get; }

  private CatalogSnapshot(string sourcePath, string dir, string snapshotPath, SqliteConnection conn, SchemaCheckResult schema) {
    SourcePath = sourcePath; _dir = dir; SnapshotPath = snapshotPath; Connection = conn; Schema = schema;
  }

  /// <summary>
  /// Snapshot the catalog, checking Lightroom first.
  /// </summary>
  /// <exception cref="CatalogInUseException">Lightroom has the catalog open</exception>
  /// <exception cref="IncompatibleCatalogException">The catalog is missing needed tables/columns</exception>
  public static CatalogSnapshot Create(
    string catalogPath,
    string? workDirectory = null,
    LightroomLockDetector? detector = null,
    bool allowOpenCatalog = false
  ) {
    // Normalising first keeps the ".lock" and "-wal" paths built from it consistent, and it is the
    // value SourcePath reports.
    catalogPath = Path.GetFullPath(catalogPath);
    if (!File.Exists(catalogPath)) throw new FileNotFoundException("Catalog not found", catalogPath);

    detector ??= new LightroomLockDetector();
    var state = detector.Check(catalogPath);
    // allowOpenCatalog only skips this refusal; the copy then relies on the fingerprint check in
    // CopyConsistently to catch concurrent writes.
    if (!state.IsClosed && !allowOpenCatalog) throw new CatalogInUseException(catalogPath, state);

    var root = workDirectory ?? Path.Combine(Path.GetTempPath(), "LrSync", "snapshots");
    // Sweeps leftovers before each new snapshot, sparing folders under six hours old.
    RemoveStale(root, TimeSpan.FromHours(6));

    // Format "N" gives 32 hex digits with no dashes, the exact name shape RemoveStale will delete.
    var dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    var snapshot = Path.Combine(dir, "snapshot.lrcat");

    SqliteConnection? conn = null;
    try {
      CopyConsistently(catalogPath, snapshot);

      // fold the WAL into the copy so it is no longer needed
      using (var c = new SqliteConnection(ConnString(snapshot, SqliteOpenMode.ReadWriteCreate))) {
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=DELETE;";
        cmd.ExecuteNonQuery();
      }
      // Deleting any remaining log copy after the checkpoint leaves the read-only connection below
      // with only the merged database file.
      if (File.Exists(snapshot + "-wal")) File.Delete(snapshot + "-wal");

      conn = new SqliteConnection(ConnString(snapshot, SqliteOpenMode.ReadOnly));
      conn.Open();
      using (var cmd = conn.CreateCommand()) {
        // Makes write statements fail on this connection even though callers can reach it through
        // Connection.
        cmd.CommandText = "PRAGMA query_only=ON;";
        cmd.ExecuteNonQuery();
      }

      var schema = LrSchema.Check(conn);
      if (!schema.IsCompatible) {
        throw new IncompatibleCatalogException(schema);
      }

      return new CatalogSnapshot(catalogPath, dir, snapshot, conn, schema);
    } catch {
      conn?.Dispose();
      TryDelete(dir);
      throw;
    }
  }

  /// <summary>
  /// Pooling is off so disposing a connection releases the file at once, letting the folder be
  /// deleted right after.
  /// </summary>
  private static string ConnString(string path, SqliteOpenMode mode) =>
    new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString();

  /// <summary>
  /// A missing log is recorded as -1 and the default time, so a log appearing or vanishing during
  /// the copy also counts as a change.
  /// </summary>
  private static (long, DateTime, long, DateTime) Fingerprint(string path) {
    var db = new FileInfo(path);
    var wal = new FileInfo(path + "-wal");
    return (db.Length, db.LastWriteTimeUtc, wal.Exists ? wal.Length : -1, wal.Exists ? wal.LastWriteTimeUtc : default);
  }

  // open it the way Lightroom leaves it open — shared read, everything else allowed
  private static void CopyShared(string source, string dest) {
    // ReadWrite and Delete sharing let the copy open a file another process still holds open for
    // writing.
    using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
    using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
    src.CopyTo(dst);
  }

  private static void CopyConsistently(string source, string dest) {
    var before = Fingerprint(source);
    CopyShared(source, dest);
    if (File.Exists(source + "-wal")) CopyShared(source + "-wal", dest + "-wal");
    var after = Fingerprint(source);
    // Any difference in the four values fails the whole copy; only size and timestamp changes are
    // detected.
    if (before != after) throw new IOException($"Catalog changed while it was being copied: {source}. Try again.");
  }

  public CatalogReader CreateReader() => new CatalogReader(this);

  /// <summary>
  /// Remove snapshot/preview folders left behind by a crashed run. Anything young enough could still be a live sync elsewhere, so leave it. Returns how many were removed.
  /// </summary>
  public static int RemoveStale(string root, TimeSpan age) {
    if (!Directory.Exists(root)) return 0;
    var removed = 0;
    foreach (var dir in new DirectoryInfo(root).EnumerateDirectories()) {
      var name = dir.Name.StartsWith("previews-", StringComparison.Ordinal) ? dir.Name["previews-".Length..] : dir.Name;
      // Only 32-hex-digit names, optionally prefixed "previews-", are candidates; any other folder
      // under root is left alone.
      if (name.Length != 32 || !name.All(Uri.IsHexDigit)) continue;
      if (DateTime.UtcNow - dir.LastWriteTimeUtc < age) continue;   // may belong to a sync running right now
      // A folder that cannot be deleted is skipped and not counted, so one busy folder does not
      // stop the sweep.
      try { dir.Delete(recursive: true); removed++; }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }
    return removed;
  }

  public void Dispose() {
    Connection.Dispose();
    TryDelete(_dir);
  }

  private static void TryDelete(string dir) {
    try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }
}

public sealed class CatalogInUseException(string catalogPath, LightroomState state)
  : Exception($"Lightroom has the catalog open: {catalogPath} ({state})") {
  public LightroomState State { get; } = state;
}
