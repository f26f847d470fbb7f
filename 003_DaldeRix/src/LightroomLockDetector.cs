/*
 * Gathers several signals about whether Lightroom has a catalog open. These are a ".lock" file
 * beside it, a running process by name (only when CheckProcesses is set), a "-wal" file, other
 * processes holding the file according to lsof, and whether SQLite refuses a read. Only the lock
 * file and process signals decide IsClosed. The rest travel on LightroomState for callers to
 * report or weigh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace com.dalderix.Catalog;

public sealed record LightroomState(bool LockFilePresent, bool ProcessRunning, bool WalPresent) {
  /// <summary>
  /// WalPresent, OpenHandles and CatalogLocked do not affect this.
  /// </summary>
  public bool IsClosed => !LockFilePresent && !ProcessRunning;

  public override string ToString() => IsClosed
    ? "Lightroom closed"
    : $"Lightroom open ({(LockFilePresent ? "lock file" : "")}{(LockFilePresent && ProcessRunning ? ", " : "")}{(ProcessRunning ? "process running" : "")})";

  /// <summary>Other processes that have the catalog file open (their ids).</summary>
  public IReadOnlyCollection<int> OpenHandles { get; init; } = [];

  /// <summary>The catalog refuses a reader: whoever has it open holds SQLite's lock on it.</summary>
  public bool CatalogLocked { get; init; }

  /// <summary>With a write-ahead log beside the catalog, a refused read says nothing about Lightroom, and the
  /// catalog can be read anyway.</summary>
  public bool ProbeIsUnreliable() => WalPresent;
}

public sealed class LightroomLockDetector {
  public IReadOnlyList<string> ProcessNames { get; init; } = new[] {
    "Lightroom", "Lightroom Classic", "Adobe Lightroom"
  };

  /// <summary>
  /// Off by default, so ProcessRunning stays false unless a caller opts in.
  /// </summary>
  public bool CheckProcesses { get; init; } = false;

  public static string LockFilePath(string catalogPath) => catalogPath + ".lock";

  public LightroomState Check(string catalogPath) {
    var lockFile = File.Exists(LockFilePath(catalogPath));
    var wal = File.Exists(catalogPath + "-wal");
    var process = CheckProcesses && IsLightroomRunning();
    return new LightroomState(lockFile, process, wal) { OpenHandles = OpenBy(catalogPath), CatalogLocked = IsLocked(catalogPath) };
  }

  static int[] OpenBy(string path) {
    try {
      // "-t" makes lsof print bare process ids, one per line; "--" stops a path beginning with '-'
      // being read as an option. If lsof cannot be started, or prints something that is not an id,
      // the result is an empty list.
      using var lsof = Process.Start(new ProcessStartInfo("lsof", ["-t", "--", path]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
      var pids = lsof.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
      lsof.WaitForExit();
      // The current process is removed from the ids.
      return pids.Select(int.Parse).Where(p => p != Environment.ProcessId).ToArray();
    } catch (Exception e) when (e is System.ComponentModel.Win32Exception or FormatException) { return []; }   // no lsof here
  }

  static bool IsLocked(string path) {
    if (!File.Exists(path)) return false;
    try {
      using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
      c.Open();
      using var cmd = c.CreateCommand();
      cmd.CommandText = "PRAGMA schema_version";
      // Bounds how long the probe waits on a held lock to one second.
      cmd.CommandTimeout = 1;
      cmd.ExecuteScalar();
      return false;
    } catch (SqliteException e) { return e.SqliteErrorCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED; }
  }

  public bool IsLightroomRunning() {
    foreach (var name in ProcessNames) {
      Process[] procs;
      // A name whose lookup throws is skipped rather than failing the check.
      try { procs = Process.GetProcessesByName(name); } catch (Exception) { continue; }
      var found = procs.Length > 0;
      // Each Process is disposed before the result is returned.
      foreach (var p in procs) p.Dispose();
      if (found) return true;
    }
    return false;
  }
}
