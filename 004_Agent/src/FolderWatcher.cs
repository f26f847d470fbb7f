namespace com.dalderix.Agent.Core;

using System.IO;

/// <summary>
/// Debounced change tracking over the watched folders' ROOTS. We only learn YES/NO
/// (<see cref="TakeReady"/>) per root; the engine decides what actually changed. A per-root
/// watcher coalesces bursts — an initial download session of a few thousand files, a client's
/// temp-file dance — into one tick per root after a quiet period, instead of one per file event.
///
/// <para>Results are approximate by design: detection only triggers the walk, and the walk
/// decides what actually ships. A watcher that fails to start or overflows simply falls back to
/// the periodic tick.</para>
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Quiet period a root needs before TakeReady reports it. With 10 s, events at 0 s and 8 s make
    /// the root ready at 18 s, not 10 s.
    /// </summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>When non-null, a change event whose RELATIVE path (normalized '/') this predicate
    /// accepts is ignored and leaves the root unmarked — the same carve-out as the walk's own
    /// exclusions. Null when any event is a real change.</summary>
    public Func<string, bool>? IsExcluded { get; init; }

    /// <summary>
    /// Both maps are keyed by the normalized root and guarded by _lock, because watcher events
    /// arrive on other threads than Watch and TakeReady.
    /// </summary>
    readonly Dictionary<string, FileSystemWatcher> _watchers = new(PathUtil.Comparer);
    /// <summary>
    /// Holds only roots with an event not yet taken; its value is the time of the latest event.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _lastEvent = new(PathUtil.Comparer);
    readonly Lock _lock = new();

    /// <summary>Sync the watched set to <paramref name="roots"/> (after the engine's canonical
    /// normalization): tear down watchers that aren't wanted, start one for each new root. Roots
    /// that don't exist yet simply never get a watcher — callers tick on a timer anyway, and a
    /// later <c>Watch</c> call sees the root once it appears. When <paramref name="responding"/>
    /// is given, only roots it contains are started; a root no longer wanted is torn down all the
    /// same.</summary>
    public void Watch(IEnumerable<string> roots, IReadOnlySet<string>? responding = null)
    {
        // A null set means every wanted root may be started.
        bool Responds(string r) => responding == null || responding.Contains(r);
        var want = roots.Select(FolderBackupEngine.Norm).ToHashSet(PathUtil.Comparer);
        using var _ = _lock.EnterScope();
        // Copied with ToList because the dictionary is changed inside the loop, and enumerating it
        // while removing keys would throw.
        foreach (var gone in _watchers.Keys.Where(k => !want.Contains(k)).ToList())
        {
            _watchers[gone].Dispose();
            _watchers.Remove(gone);
        }

        // A root that already has a watcher is left running. A wanted root that doesn't respond
        // keeps any watcher it already has.
        foreach (var root in want.Where(r => !_watchers.ContainsKey(r) && Responds(r) && Directory.Exists(r)))
        {
            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(root)
                {
                    // Full recursion: a file three levels down changes the folder's state.
                    IncludeSubdirectories = true,
                    // An initial download session arrives as event storms; size the buffer
                    // explicitly.
                    InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Each handler captures the normalized root, so every event marks the key that
                // TakeReady and RecentlyChanged report.
                watcher.Created += (_, e) => Touch(root, e.FullPath);
                watcher.Changed += (_, e) => Touch(root, e.FullPath);
                watcher.Deleted += (_, e) => Touch(root, e.FullPath);
                watcher.Renamed += (_, e) => Touch(root, e.FullPath);
                // A null path skips the exclusion check, so an overflow always marks the whole
                // root.
                watcher.Error += (_, _) => Touch(root, null);   // overflow → just tick
                watcher.EnableRaisingEvents = true;
                // Stored only once raising events has started. A watcher that throws before this
                // is disposed in the catch and is never kept.
                _watchers[root] = watcher;
            }
            // Some roots can't be watched (network share without change notifications,
            // too-many-handles, bad drive) — the tick fallback covers them.
            catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException) { watcher?.Dispose(); }
        }
    }

    void Touch(string root, string? path)
    {
        // The exclusion test runs outside the lock. Root "/a" with event "/a/b/c.tmp" is tested as
        // "b/c.tmp".
        if (path != null && IsExcluded is { } exclude
            && exclude(Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')))
            return;
        using var _ = _lock.EnterScope();
        // Every event resets the time, so a steady burst keeps pushing the root's readiness back.
        _lastEvent[root] = DateTimeOffset.UtcNow;
    }

    /// <summary>Roots that changed at least <see cref="Debounce"/> ago with nothing new since —
    /// the walk's turn. Each root is reported once and then forgotten until a new event arrives.</summary>
    public IReadOnlyList<string> TakeReady()
    {
        var now = DateTimeOffset.UtcNow;
        using var _ = _lock.EnterScope();
        // A root whose last event is exactly Debounce old already counts as ready.
        var ready = _lastEvent.Where(kv => now - kv.Value >= Debounce).Select(kv => kv.Key).ToList();
        // Removed here, so each root is reported once per quiet period.
        foreach (var root in ready) _lastEvent.Remove(root);
        return ready;
    }

    /// <summary>Roots that had a change event within the last <paramref name="window"/>: their files may be
    /// written again faster than a write time can tell.</summary>
    public IReadOnlySet<string> RecentlyChanged(TimeSpan window)
    {
        var now = DateTimeOffset.UtcNow;
        using var _ = _lock.EnterScope();
        // Only reads and never consumes, so it doesn't affect what TakeReady returns.
        return _lastEvent.Where(kv => now - kv.Value <= window).Select(kv => kv.Key).ToHashSet(PathUtil.Comparer);
    }

    /// <summary>True if a watcher is currently bound on <paramref name="root"/> — using the same
    /// normalization <see cref="Watch"/> keys on.</summary>
    public bool IsWatching(string root)
    {
        using var _ = _lock.EnterScope();
        // Normalized like Watch, so a caller can pass the path as it has it.
        return _watchers.ContainsKey(FolderBackupEngine.Norm(root));
    }

    public void Dispose()
    {
        using var _ = _lock.EnterScope();
        // Pending entries in _lastEvent are kept, so TakeReady can still return roots after this.
        foreach (var w in _watchers.Values) w.Dispose();
        _watchers.Clear();
    }
}
