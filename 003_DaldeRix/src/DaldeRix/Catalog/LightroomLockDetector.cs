using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace com.dalderix.Catalog;

public sealed record LightroomState(bool LockFilePresent, bool ProcessRunning, bool WalPresent) {
  public bool IsClosed => !LockFilePresent && !ProcessRunning;

  public override string ToString() => IsClosed
    ? "Lightroom closed"
    : $"Lightroom open ({(LockFilePresent ? "lock file" : "")}{(LockFilePresent && ProcessRunning ? ", " : "")}{(ProcessRunning ? "process running" : "")})";

  public IReadOnlyCollection<int> OpenHandles { get; init; } = [];
  public bool CatalogLocked { get; init; }
  public bool ProbeIsUnreliable() => throw new NotImplementedException("Back up now: the catalog");
}

public sealed class LightroomLockDetector {
  public IReadOnlyList<string> ProcessNames { get; init; } = new[] {
    "Lightroom", "Lightroom Classic", "Adobe Lightroom"
  };

  public bool CheckProcesses { get; init; } = false;

  public static string LockFilePath(string catalogPath) => catalogPath + ".lock";

  public LightroomState Check(string catalogPath) {
    var lockFile = File.Exists(LockFilePath(catalogPath));
    var wal = File.Exists(catalogPath + "-wal");
    var process = CheckProcesses && IsLightroomRunning();
    return new LightroomState(lockFile, process, wal);
  }

  public bool IsLightroomRunning() {
    foreach (var name in ProcessNames) {
      Process[] procs;
      try { procs = Process.GetProcessesByName(name); } catch (Exception) { continue; }
      var found = procs.Length > 0;
      foreach (var p in procs) p.Dispose();
      if (found) return true;
    }
    return false;
  }
}
