using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using com.dalderix.Agent.Uploads;
using com.dalderix.Catalog;
using com.dalderix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Coordinates file sync and catalog sync and owns state the UI renders. The UI never calls
/// into SyncEngine directly; it reads Status and listens for StatusChanged.
/// </summary>
public sealed class AgentService : IAsyncDisposable
{
    private readonly SyncEngine _engine;
    private readonly AgentStateStore _state;
    private readonly PluginBridge _bridge;
    private readonly LightroomLockDetector _detector;
    private readonly ILogger _log;
    /// <summary>
    /// Guards _status only. Update raises StatusChanged after leaving it.
    /// </summary>
    private readonly Lock _lock = new();
    private AgentStatus _status = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Set by the setters and plug-in messages, and cleared by the loops. A request made while a
    /// pass is running is taken up by a later pass.
    /// </summary>
    private volatile bool _syncRequested;
    private volatile bool _foldersRequested;

    // separate loop for whole-disk backups: scans independently of the photo catalog sync
    private Task? _folderLoop;
    private readonly FolderBackupEngine _folders;
    private readonly FolderWatcher _watcher;
    /// <summary>
    /// Retry state for failed folder roots, only touched by RunFolderBackupsAsync on the folder
    /// loop.
    /// </summary>
    private int _folderFailures;
    private DateTimeOffset _nextFolderAttempt;
    private DateTimeOffset _nextGalleryCheck;
    private readonly GalleryPicksRelay _picks;
    private Task? _galleryLoop;

    public Func<string, CancellationToken, Task>? BeforeFolderScan { get; init; }

    public VolumeProbe Probe { get; init; } = new();
    public TimeSpan FullScanInterval { get; init; } = TimeSpan.FromHours(6);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Debounces filesystem events in the backup folders, so a burst (a catalog save, a copy)
    /// starts one scan rather than dozens.
    /// </summary>
    public static TimeSpan WatchDebounce { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How often the file counts move while a scan is still running, and how often the agent
    /// checks the server meanwhile.
    /// </summary>
    public static TimeSpan LiveCountsInterval { get; set; } = TimeSpan.FromSeconds(10);
    public static TimeSpan LiveServerInterval { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan GalleryExportInterval { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How often the agent checks the server itself, if the plug-in has not asked recently
    /// enough to carry it. Lets the Files line catch up with the server's own figure over time.
    /// </summary>
    public static TimeSpan ServerStatusInterval { get; set; } = TimeSpan.FromMinutes(10);

    // IDs, edit time and short path. The plug-in spends its time on Lightroom's own API and the
    // agent does the reading, hashing and network work where it can be cancelled.
    private readonly Channel<(GalleryExportMessage Ge, string File)> _galleryUploads =
        Channel.CreateBounded<(GalleryExportMessage, string)>(new BoundedChannelOptions(64)
            { FullMode = BoundedChannelFullMode.Wait });
    // when the server's own figure was last fetched, so the two checks that need it (the edit
    // UUID list and the status line) can share a single fetch rather than making two calls
    private DateTimeOffset _serverCheckedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// The folder engine shares the sync engine's API, quota, chunk size and rate limiter, so both
    /// kinds of upload draw on one limit.
    /// </summary>
    public AgentService(SyncEngine engine, AgentStateStore state, PluginBridge bridge, LightroomLockDetector detector, ILogger<AgentService>? log = null)
    {
        _engine = engine; _state = state; _bridge = bridge; _detector = detector;
        _log = log ?? NullLogger<AgentService>.Instance;

        _folders = new FolderBackupEngine(state, engine.Api, new FileUploader(state, engine.Api, _log)
        {
            Quota = engine.Quota, ChunkSize = engine.Options.UploadChunkSize, Limiter = engine.Options.Limiter,
        }, log: _log);
        // Read from saved state here; the ExcludeVideos setter keeps it in step afterwards.
        _folders.Options.ExcludeVideos = state.ExcludeVideos;
        _picks = new GalleryPicksRelay(state, engine, _log);

        // WatchDebounce is read once, so changing it later doesn't affect this watcher.
        _watcher = new FolderWatcher { IsExcluded = _folders.IsExcluded, Debounce = WatchDebounce };
        // The saved limit is applied at once. 0 gives 0 bytes per second, which means no limit.
        _engine.Options.Limiter.BytesPerSecond = MaxUploadKBps * 1024L;

        _engine.Quota.Changed += q => Update(s => s with { Quota = q });
        _bridge.MessageReceived += OnPluginMessageAsync;
        _bridge.StateChanged += () => Update(s => s with { PluginLive = _bridge.IsLive });
    }

    public AgentStatus Status { get { using (_lock.EnterScope()) return _status; } }
    public event Action<AgentStatus>? StatusChanged;

    /// <summary>Change which catalog the agent backs up, then sync it.</summary>
    public string? CatalogPath
    {
        get => _state.GetSetting("catalog_path");
        set
        {
            // Stored as a full path, which ConnectedCatalog and the changes handler compare
            // against GetFullPath.
            _state.SetSetting("catalog_path", value is null ? null : Path.GetFullPath(value));
            // Clears any error left from the previous catalog.
            Update(s => s with { CatalogPath = value, LastError = null, Problem = ProblemKind.None });
            (_syncRequested, _foldersRequested) = (true, true);
        }
    }

    /// <summary>
    /// The one switch for sending this computer's data up, in any form. Off means nothing
    /// upload-related runs at all - no originals, no renditions, no catalog backup, no gallery
    /// export - even if the agent or the plug-in moves. Default off, so a fresh install never
    /// sends anything until this is turned on.
    /// </summary>
    public bool UploadsEnabled
    {
        // Anything but "1", including no setting at all, means off.
        get => _state.GetSetting("uploads_enabled") == "1";
        set
        {
            _state.SetSetting("uploads_enabled", value ? "1" : "0");
            // Engine options are switched before the status says so.
            ApplyUploadSetting();
            Update(s => s with { UploadsEnabled = value });
            (_syncRequested, _foldersRequested) = (true, true);
        }
    }

    /// <summary>
    /// Backup options that the tray exposes next to the sync toggle. Videos are safe to turn
    /// off because every skipped file stays visible as skipped rather than quietly identified.
    /// </summary>
    public bool ExcludeVideos
    {
        get => _state.ExcludeVideos;
        set
        {
            _state.SetSetting("exclude_videos", value ? "1" : "0");
            _folders.Options.ExcludeVideos = value;
            (_syncRequested, _foldersRequested) = (true, true);
        }
    }

    public IReadOnlyList<string> ExtraFolders
    {
        // One folder per line; blank lines and surrounding spaces are dropped.
        get => (_state.GetSetting("extra_folders") ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        set
        {
            _state.SetSetting("extra_folders", string.Join('\n', value));
            (_syncRequested, _foldersRequested) = (true, true);
        }
    }

    /// <summary>0 means no limit.</summary>
    public int MaxUploadKBps
    {
        // An unset or unreadable setting means 0, no limit.
        get => int.TryParse(_state.GetSetting("max_upload_kbps"), out var v) ? v : 0;
        // KB to bytes as a long: 500 becomes 512000 bytes per second, and large values can't
        // overflow int.
        set { _state.SetSetting("max_upload_kbps", value.ToString()); _engine.Options.Limiter.BytesPerSecond = value * 1024L; }
    }

    public IReadOnlyList<string> BackupFolders()
    {
        var roots = new List<string>();
        if (CatalogPath is { } catalog)
        {
            roots.AddRange(_state.CatalogRoots(catalog));
            // The Backups folder beside the catalog is added only when it exists.
            var backups = Path.Combine(Path.GetDirectoryName(catalog)!, "Backups");
            if (Directory.Exists(backups)) roots.Add(backups);
        }
        roots.AddRange(ExtraFolders);
        // Normalised and de-duplicated with the platform path comparer, so a root reached twice is
        // scanned once.
        return roots.Select(FolderBackupEngine.Norm).Distinct(PathUtil.Comparer).ToList();
    }

    /// <summary>
    /// Unpauses a whole-disk backup. If the user doubts that things changed since the pause and
    /// asked for a comparison, run the full scan rather than trusting the incremental one, because
    /// an incremental scan only compares files it already knew about.
    /// </summary>
    public async Task ResumeFolderAsync(string root, bool confirmChanges, CancellationToken ct = default)
    {
        await _folders.ResumeAsync(root, ct);
        if (confirmChanges) await _folders.ScanAsync(root, confirmMassChange: true, forceFull: true, ct: ct);
        Update(s => s with { Folders = FolderStatuses() });
    }

    /// <summary>
    /// One pass over every backup root. A failing root records its error without stopping the
    /// others. force (from a settings change or the plug-in's goodbye) skips both the retry wait
    /// and the quiet-root skip.
    /// </summary>
    async Task RunFolderBackupsAsync(bool force, CancellationToken ct)
    {
        // while the retry wait lasts, only the roots that failed wait; they keep their errors
        var waiting = !force && DateTimeOffset.UtcNow < _nextFolderAttempt
            ? Status.Folders.Where(f => f.Error != null).ToDictionary(f => f.Root, f => f.Error!, PathUtil.Comparer)
            : [];
        // Roots with changes in the last 2 seconds are scanned with recentlyChanged set.
        var recentlyChanged = _watcher.RecentlyChanged(TimeSpan.FromSeconds(2));
        var ready = _watcher.TakeReady().ToHashSet(PathUtil.Comparer);
        // a root left unclean (an error, or files not yet on the service) is due each pass, as an unwatched one is
        var unclean = Status.Folders.Where(f => f.Error != null || f.Protected < f.Known)
            .Select(f => f.Root).ToHashSet(PathUtil.Comparer);

        var errors = new Dictionary<string, string>();
        var roots = BackupFolders();
        // every volume is asked at once, so one that has gone dead costs one timeout, not one per folder
        var answering = await Probe.RespondingAsync(roots, ct);
        // Taken before Watch below, so a root whose watcher starts on this pass isn't treated as
        // watched and gets scanned.
        var watchedBefore = roots.Where(_watcher.IsWatching).ToHashSet(PathUtil.Comparer);
        // a root held back gets its watcher on the pass that tries it, so that pass scans it
        _watcher.Watch(roots, answering.Where(r => !waiting.ContainsKey(r)).ToHashSet(PathUtil.Comparer));
        foreach (var root in roots)
            try
            {
                if (waiting.TryGetValue(root, out var held)) { errors[root] = held; continue; }
                // Recorded by the catch below like any other failure.
                if (!answering.Contains(root)) throw new IOException($"{root} isn't there, or its disk doesn't answer");
                // a watched root waits for its burst of changes to settle, so a deletion is counted whole;
                // the tick covers an unwatched one (and one whose watcher starts now, which saw nothing
                // of what changed before), and every root gets a full scan now and then
                var source = _state.GetFolderSource(root);
                // Skipped only when all of these hold: not forced, watched since before this pass,
                // no settled events, clean, and fully scanned within FullScanInterval. E.g. a
                // quiet watched root last fully scanned 2 hours ago waits; at 6 hours it is
                // scanned.
                if (!force && watchedBefore.Contains(root) && !ready.Contains(root) && !unclean.Contains(root)
                    && DateTimeOffset.UtcNow - source.LastFullScan < FullScanInterval) continue;
                if (BeforeFolderScan is { } before) await before(root, ct);
                var pausedFirst = source.PausedReason;
                var r = await _folders.ScanAsync(root, forceFull: force,
                    recentlyChanged: recentlyChanged.Contains(root), ct: ct);
                // if the pause lifted (a full scan is never paused), say what got picked up
                // rather than leaving "waiting for you" up while Activity flips to Syncing
                if (pausedFirst != null && _state.GetFolderSource(root).PausedReason == null)
                {
                    _log.LogInformation("{Root}: {Added:N0} new, {Modified:N0} changed, {Deleted:N0} removed since last time",
                        root, r.New, r.Changed, r.Deleted);
                    Update(s => s with
                    {
                        LastError = null,
                        Problem = ProblemKind.None,
                        Activity = SyncActivity.Syncing,
                    });
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A cancellation not caused by ct, such as a timeout, lands here as this root's
                // error.
                errors[root] = ex.Message;
                Update(s => s with { LastError = $"Folder backup: {ex.Message}", Problem = HomeText.Classify(ex) });
            }
        Update(s => s with { Folders = FolderStatuses(errors) });

        // One root that will not read (on the server's allowlist but missing on this machine, or
        // an external drive that is not attached) must not starve the rest: retry a few times,
        // with a growing delay.
        if (errors.Count == 0) { _folderFailures = 0; _nextFolderAttempt = default; return; }
        if (errors.Keys.All(waiting.ContainsKey)) return;   // only roots that waited: no new try failed
        // Only a pass where some root was actually tried and failed counts toward the backoff.
        _folderFailures++;
        // From the fourth failing pass on, the wait is cleared and failed roots are tried on every
        // poll.
        if (_folderFailures >= 4) { _nextFolderAttempt = default; return; }
        // 10, 20 and 30 minutes after the first, second and third failing pass.
        _nextFolderAttempt = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(_folderFailures * 10);
        _syncRequested = true;
    }

    IReadOnlyList<FolderStatus> FolderStatuses(Dictionary<string, string>? errors = null) =>
        BackupFolders().Select(root =>
        {
            var src = _state.GetFolderSource(root);
            var counts = _state.FolderCounts(root);
            // This pass's error if any, otherwise the one carried from the last status.
            var error = errors?.GetValueOrDefault(root) ?? Status.Folders.FirstOrDefault(f => f.Root == root)?.Error;
            // a scan that succeeded clears this root's error, even if another root's failure is
            // still outstanding and old statuses are carried over
            if (errors is not null && !errors.ContainsKey(root)) error = null;
            // Known is done plus queued, e.g. 120 done and 30 queued shows 120 of 150.
            return new FolderStatus(root, counts.Done, counts.Done + counts.Queued, src.LastFullScan, src.PausedReason, error, _watcher.IsWatching(root));
        }).ToList();

    public void Start()
    {
        ApplyUploadSetting();
        // The upload switch is re-applied on every call, but the loops start only once.
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;   // the loops may start after a quick DisposeAsync has taken _cts
        _bridge.Start();
        Update(s => s with { CatalogPath = CatalogPath, UploadsEnabled = UploadsEnabled });
        _loop = Task.Run(() => LoopAsync(ct));
        _folderLoop = Task.Run(() => FolderLoopAsync(ct));
        _galleryLoop = Task.Run(() => GalleryUploadLoopAsync(ct));
    }

    /// <summary>
    /// Giving Lightroom's main thread a file path and a time and getting nothing else back is
    /// deliberate: the agent reads, hashes and sends from its own streams. This keeps Lightroom
    /// responsive even if the network or the agent stalls. Canceling the agent aborts the active
    /// send too.
    /// </summary>
    async Task GalleryUploadLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (ge, file) in _galleryUploads.Reader.ReadAllAsync(ct))
            {
                string? catalog;
                try
                {
                    catalog = ConnectedCatalog();
                    // continue still runs the finally, so a skipped export's file is deleted too.
                    if (catalog is null || !UploadsEnabled) continue;
                    var uploaded = await _engine.UploadGalleryExportAsync(catalog, ge.Uuid, ge.EditTime, file, ge.Size, ge.Duration, ct);
                    _log.LogInformation("Gallery export {Uuid}{Size}: {Result}",
                        ge.Uuid, ge.Size is null ? "" : " (" + ge.Size + ")", uploaded ? "uploaded" : "server has a newer one");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // 2560 is only the label logged when the message carries no size.
                    _log.LogWarning(ex, "Gallery export {Uuid} ({Size}) upload failed; asked again after the next edit", ge.Uuid, ge.Size ?? "2560");
                }
                finally
                {
                    // The file is removed whatever happened; a failed upload waits for the plug-in
                    // to export it again.
                    TryDelete(file);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public Task<SyncReport> SyncNowAsync(bool fullScan = false, CancellationToken ct = default) =>
        RunSyncAsync(force: true, fullScan: fullScan, ct: ct);

    async Task LoopAsync(CancellationToken ct)
    {
        // watch for Lightroom releasing the lock; a manual "sync now" runs regardless and may
        // then fail fast with CatalogInUseException, which still lets us show the right state
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // RunSyncAsync clears _syncRequested once it has found the catalog.
                await RunSyncAsync(force: _syncRequested, ct: ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Watcher iteration failed");
            }

            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task FolderLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Read then cleared, so one request forces one pass.
                var force = _foldersRequested;
                _foldersRequested = false;
                await RunFolderBackupsAsync(force, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Folder backup iteration failed");
            }
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task<SyncReport> RunSyncAsync(bool force, bool fullScan = false, CancellationToken ct = default)
    {
        var path = CatalogPath;
        if (path is null || !File.Exists(path))
        {
            Update(s => s with { CatalogPath = path, Lightroom = null,
                LastError = path is null ? null : "Catalog file not found",
                Problem = path is null ? ProblemKind.None : ProblemKind.CatalogMissing });
            return SyncReport.Skipped(path);
        }

        // Cleared only after the catalog file is found, so a request made while it is missing
        // stays pending.
        _syncRequested = false;
        var state = _detector.Check(path);
        // Decided before the lock probe: when the shadow filesystem is there, the probe
        // cannot see why an open is failing, and the file can be read openly anyway.
        if (state.ProbeIsUnreliable()) state = state with { CatalogLocked = false };
        // Any process holding the file (from lsof), the lock file or a refused reader all defer
        // the sync. This is wider than LightroomState.IsClosed.
        if (state.OpenHandles.Count > 0 || state.LockFilePresent || state.CatalogLocked)
        {
            // Taken from the status before the Update below, i.e. what an earlier pass saw.
            var sawOpen = _status.Lightroom?.OpenHandles.Count > 0 || _status.Lightroom?.LockFilePresent == true
                || _status.Activity == SyncActivity.Syncing;
            Update(s => s with { Activity = SyncActivity.WaitingForLightroomToClose, Lightroom = state });
            // a manual "sync now" issued while Lightroom stays open must run rather than bounce
            // forever; only let go once the work was actually deferred by this process seeing
            // Lightroom's handle, not on the first probe of a fresh one
            if (!(force && sawOpen))
                return SyncReport.Skipped(path);
        }

        // Clears the last error before the work starts; the catch sets it again on failure.
        Update(s => s with { Activity = SyncActivity.Syncing, LastError = null, Problem = ProblemKind.None });
        try
        {
            var report = await WithLiveCounts(path, _engine.SyncOnceAsync(path, progress: null, forceFullScan: fullScan, ct: ct), ct);
            // Skipped when a live-count refresh fetched the server status within
            // ServerStatusInterval.
            if (DateTimeOffset.UtcNow - _serverCheckedAt >= ServerStatusInterval) await RefreshServerStatusAsync(path, ct);
            Update(s => s with
            {
                Activity = SyncActivity.Idle,
                LastReport = report,
                LastSyncAt = DateTimeOffset.UtcNow,
                PhotosSynced = _state.LivePhotoCount(path),
                PendingBatches = _state.OutboxCount(),
                Files = _state.FileCounts(path),
                VideosSkipped = _state.SkippedVideos(path),
            });
            return report;
        }
        catch (CatalogInUseException ex)
        {
            // Lightroom opening the catalog is a wait state, not an error, and is not rethrown.
            Update(s => s with { Activity = SyncActivity.WaitingForLightroomToClose, Lightroom = ex.State });
            return SyncReport.Skipped(path);
        }
        catch (Exception ex)
        {
            Update(s => s with
            {
                Activity = SyncActivity.Error, LastError = ex.Message,
                Problem = HomeText.Classify(ex), PendingBatches = _state.OutboxCount(),
            });
            // Rethrown so LoopAsync logs it and a SyncNowAsync caller sees it.
            throw;
        }
    }

    /// <summary>
    /// Keeps the backup status window up to date while not much has been uploaded yet, which is
    /// most of a first run: without this Files stays at whatever the last check found (often 0/0)
    /// until a 10-minute status request or a finished file lands, and the catalogue file is
    /// usually discovered last (it is the largest, scanned last), so 0/0 hides thousands of
    /// photographs already seen. Cheap local queries only: no file is read.
    /// </summary>
    async Task<T> WithLiveCounts<T>(string path, Task<T> work, CancellationToken ct)
    {
        var nextServer = DateTimeOffset.UtcNow + LiveServerInterval;
        // Wakes every LiveCountsInterval until work finishes. When ct is cancelled the cancelled
        // delay wins WhenAny and the check below ends the loop.
        while (await Task.WhenAny(work, Task.Delay(LiveCountsInterval, ct)) != work)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                var files = _state.FileCounts(path);
                Update(s => s with { Files = files });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug(ex, "Live counts unavailable");
            }
            if (DateTimeOffset.UtcNow >= nextServer)
            {
                nextServer = DateTimeOffset.UtcNow + LiveServerInterval;
                // own try, so a status request that failed (HttpRequestException, timeout, or
                // cancel at shutdown) is not logged as though it were this catch's Files read
                try { await RefreshServerStatusAsync(path, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                { _log.LogDebug(ex, "Backup status unavailable"); }
            }
        }
        // Gives work's result or exception. After a cancel this waits for work to stop.
        return await work;
    }

    async Task RefreshServerStatusAsync(string path, CancellationToken ct)
    {
        // Stamped before the request, so a failed fetch also waits out the full interval.
        _serverCheckedAt = DateTimeOffset.UtcNow;
        BackupStatus? status;
        // Only network errors and timeouts not caused by shutdown are swallowed; anything else
        // reaches the caller.
        try { status = await _engine.GetBackupStatusAsync(path, ct); }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "Backup status unavailable");
            return;
        }
        if (status is not null) Update(s => s with { Server = status });
    }

    /// <summary>True when something is still waiting, so a scan is worth running.</summary>
    bool HasPendingFiles(string path) =>
        _state.PendingFiles(path, includeDone: true, includeDeleted: true, limit: 1, includeVideos: true).Count > 0
        || _state.PendingManifest(path, limit: 1).Count > 0;

    async Task OnPluginMessageAsync(PluginMessage msg)
    {
        switch (msg)
        {
            case HelloMessage h:
                _log.LogInformation("Plugin hello: Lightroom {Lr}, catalog {Catalog}", h.LrVersion, h.CatalogPath);
                // Bootstrapping: with no catalog configured yet, adopt the one the plug-in reports.
                if (CatalogPath is null && h.CatalogPath is not null)
                    CatalogPath = h.CatalogPath;
                // A new hello resets the throttle, so exports are requested at once.
                _nextGalleryCheck = DateTimeOffset.MinValue;
                await RequestGalleryExportsAsync();
                break;
            case HeartbeatMessage:
                await RequestGalleryExportsAsync();
                break;
            case GalleryExportMessage ge:
            {
                // never trust a path from anyone who can reach the pipe; only files in our own
                // gallery-export directory are read, whatever is sent
                if (ge.ValidatedPath(_bridge.Hello?.RenditionDir) is not { } allowed)
                { _log.LogWarning("Refusing gallery export file {Path}", ge.Path); return; }
                // TryWrite: a backlog that outgrows this queue sheds rather than blocking the
                // pipe reader, and the next request re-asks for what was shed
                if (!_galleryUploads.Writer.TryWrite((ge, allowed)))
                    TryDelete(allowed);
                break;
            }
            case GalleryPicksAppliedMessage applied:
            {
                // The plug-in is the only side that can make a review reset disappear in
                // Lightroom, and it saves afterwards.
                if (ConnectedCatalog() is not { } catalog) break;
                // Uses _cts, as the bridge's message callback carries no token.
                await _picks.AppliedAsync(applied, catalog, _bridge.Hello?.RenditionDir,
                    _cts?.Token ?? CancellationToken.None);
                break;
            }
            case ChangesMessage ch:
            {
                // The metadata-change channel only acts for the catalog the agent is configured
                // to back up. A plugin stuck on an older Plugins folder that still reports another
                // catalog must not advance pending_eval / progress counters here.
                var catalogPath = _bridge.Hello?.CatalogPath ?? CatalogPath;
                if (catalogPath is null) return;

                // The configured path is already absolute; the plug-in's is made absolute and
                // compared ignoring case.
                var configured = CatalogPath;
                if (configured is not null &&
                    !string.Equals(Path.GetFullPath(catalogPath), configured, StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogInformation("Ignoring plugin changes for another catalog: {Catalog}", catalogPath);
                    return;
                }

                await _engine.PushPluginPatchesAsync(catalogPath, ch.ToPatches(), _cts?.Token ?? CancellationToken.None);
                Update(s => s with
                {
                    PhotosSynced = _state.LivePhotoCount(catalogPath),
                    LastSyncAt = DateTimeOffset.UtcNow,
                });
                break;
            }
            case RenditionMessage r:
            {
                // only files in our own rendition directory are read, whatever path is sent
                if (r.ValidatedPath(_bridge.Hello?.RenditionDir) is not { } allowed)
                { _log.LogWarning("Refusing rendition file {Path}", r.Path); return; }
                try
                {
                    var catalog = ConnectedCatalog();
                    if (catalog is not null && UploadsEnabled)
                    {
                        await _engine.UploadPluginRenditionAsync(
                            catalog, r.Uuid, r.EditTime, await File.ReadAllBytesAsync(allowed),
                            _cts?.Token ?? CancellationToken.None);
                    }
                }
                finally
                {
                    // renditions are only needed long enough to get them to the server
                    try { File.Delete(allowed); } catch (IOException) { }
                }
                break;
            }
            // Lightroom has gone away, so the next catalog and folder passes are forced.
            case GoodbyeMessage: (_syncRequested, _foldersRequested) = (true, true); break;
        }
        // Reached only by messages that break out of the switch; the early returns above skip it.
        Update(s => s with { PluginLive = _bridge.IsLive });
    }

    /// <summary>Relays gallery edits in bulk so a large set no longer waits for tile-by-tile clicks.</summary>
    Task RelayGalleryPicksAsync(string catalog, string? dir) =>
        _picks.RelayAsync(catalog, dir, _cts?.Token ?? CancellationToken.None);

    /// <summary>
    /// Ask the plug-in to export renditions for the gallery picks the server still wants from
    /// this machine. Throttled to once per <see cref="GalleryExportInterval"/>.
    /// </summary>
    async Task RequestGalleryExportsAsync()
    {
        if (DateTimeOffset.UtcNow < _nextGalleryCheck) return;
        // Set before the work, so a failed or skipped request also waits a full
        // GalleryExportInterval.
        _nextGalleryCheck = DateTimeOffset.UtcNow + GalleryExportInterval;

        var catalog = ConnectedCatalog();
        if (catalog is null) return;
        var dir = _bridge.Hello?.RenditionDir;
        if (dir is null) return;

        // our own pick tags are settled in bulk first, so the top-up request below does not
        // keep offering photos whose ratings have in fact already been confirmed back
        await RelayGalleryPicksAsync(catalog, dir);

        // paused, for instance for a quota: the server would only refuse the request
        if (!UploadsEnabled || _engine.Quota.Paused) return;

        try
        {
            var wanted = await _engine.GetWantedGalleryExportsAsync(catalog, _cts?.Token ?? CancellationToken.None);
            // Null from the engine means nothing is asked of the plug-in this time.
            if (wanted is null) return;
            // Video facts travel beside the ratings above; otherwise a Lightroom machine whose
            // personal rating page is already converged would never ask Lightroom for dimensions and
            // transcript availability after the videos.file_size backfill.
            if (!GalleryExportRequests.Write(dir, wanted.LongEdge, wanted.Uuids, wanted.Full, wanted.Videos))
            { _log.LogWarning("Not writing gallery requests to {Dir}", dir); return; }
            if (wanted.Uuids.Count > 0 || wanted.Full?.Count is > 0 || wanted.Videos?.Count is > 0)
                _log.LogInformation("Asked the plug-in for {Count} gallery export(s), {Full} full-size, {Videos} video(s)",
                    wanted.Uuids.Count, wanted.Full?.Count ?? 0, wanted.Videos?.Count ?? 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // the periodic top-up simply tries again in a minute
            _log.LogDebug(ex, "Gallery export request skipped");
        }
    }

    /// <summary>
    /// Send a diagnostics bundle to the server, wrapping up this device's own recent agent log
    /// and the connected plug-in's log with a metadata snapshot.
    /// </summary>
    public async Task<DiagnosticsReceipt> SendDiagnosticsAsync(string agentLog, IReadOnlyDictionary<string, string?> info, string? note,
        CancellationToken ct = default)
    {
        var status = Status;
        var all = new Dictionary<string, string?>(info, StringComparer.Ordinal)
        {
            ["os"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["catalogPath"] = status.CatalogPath,
            ["lightroomVersion"] = _bridge.Hello?.LrVersion,
            ["pluginVersionConnected"] = _bridge.Hello?.PluginVersion,
            // the two most useful pre-filters for triage: what is going on right now, and which
            // headline error the user is already looking at
            ["status"] = TrayText.Headline(status),
            ["lastError"] = status.LastError,
            ["uploadsEnabled"] = status.UploadsEnabled.ToString(),
            ["storageFull"] = status.Quota is null ? null : UploadQuota.Headline(status.Quota),
        };

        // Reading possibly-large log files and building the zip can take a moment; keep it off
        // the calling (UI) thread.
        using var zip = await Task.Run(() => DiagnosticsBundle.Create(
            [new("agent.log", [agentLog + ".1", agentLog]), new("plugin.log", [DiagnosticsBundle.PluginLogPath()])],
            all, DateTimeOffset.UtcNow), ct);

        var bytes = zip.Length;
        var receipt = await _engine.SendDiagnosticsAsync(zip, note, ct);
        _log.LogInformation("Diagnostics sent ({Bytes:N0} bytes), reference {Id}", bytes, receipt.Id);
        return receipt;
    }

    /// <summary>
    /// Applies the upload switch to every kind of upload the sync engine does.
    /// </summary>
    void ApplyUploadSetting()
    {
        var on = UploadsEnabled;
        _engine.Options.UploadOriginals = on;
        _engine.Options.UploadRenditions = on;
        _engine.Options.BackupCatalog = on;
    }

    /// <summary>
    /// Prefer the plug-in's own identity, falling back to the configured path; reject a plug-in
    /// reporting a different catalog, matching the other channels.
    /// </summary>
    string? ConnectedCatalog()
    {
        var catalog = _bridge.Hello?.CatalogPath ?? CatalogPath;
        if (catalog is null) return null;
        var configured = CatalogPath;
        // The plug-in's path is returned as reported, not normalised.
        return configured is not null && !string.Equals(Path.GetFullPath(catalog), configured, StringComparison.OrdinalIgnoreCase) ? null : catalog;
    }

    void Update(Func<AgentStatus, AgentStatus> f)
    {
        AgentStatus snapshot;
        // f runs under the lock, so concurrent updates never lose one another. Handlers then run
        // outside it with the snapshot just produced.
        using (_lock.EnterScope()) snapshot = _status = f(_status);
        StatusChanged?.Invoke(snapshot);
    }

    public async ValueTask DisposeAsync()
    {
        // Taking _cts atomically means only the first DisposeAsync cancels and waits for the
        // loops.
        if (Interlocked.Exchange(ref _cts, null) is { } cts)
        {
            await cts.CancelAsync();
            if (_loop is not null) await _loop;
            if (_folderLoop is not null) await _folderLoop;
            if (_galleryLoop is not null) await _galleryLoop;
            _loop = _folderLoop = _galleryLoop = null;
            cts.Dispose();
        }
        await _bridge.DisposeAsync();
        _watcher.Dispose();
    }
}
