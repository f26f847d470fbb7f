using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

public sealed class FolderBackupOptions
{
    public List<string> Exclusions { get; set; } = ["._*", ".DS_Store", "Thumbs.db", "~$*", "*.tmp"];
    /// <summary>Skip video files/folders everywhere.</summary>
    public bool ExcludeVideos { get; set; }

    public static readonly string[] VideoPatterns =
        ["*.mov", "*.mp4", "*.m4v", "*.avi", "*.mts", "*.m2ts", "*.mkv", "*.wmv", "*.mpg", "*.mpeg",
            "*.3gp", "*.webm", "*.mxf", "*.hevc", "*.braw", "*.r3d", "*.crm", "*.insv", "*.lrv", "*.lrf"];

    /// <summary>Scans deleting at least this many known files AND at least MassChangeFraction of the
    /// previously-known set are paused (unless explicitly confirmed).</summary>
    public int MassChangeMinFiles { get; set; } = 1000;
    /// <summary>
    /// Both limits must hold. With 1500 files known, 800 gone does not pause (800 &lt; 1000). With
    /// 3000 known, 1600 gone pauses (1600 ≥ 1000 and ≥ 1500).
    /// </summary>
    public double MassChangeFraction { get; set; } = 0.5;
    public int ReportBatchSize { get; set; } = 500;
}

public sealed record FolderScanReport(string Root, int Files, long Bytes, int New, int Changed, int Deleted,
    int Uploaded, long UploadedBytes, int Recorded, bool Paused, string? Error)
{
    public override string ToString() => Error is not null ? $"{Root}: {Error}"
        : $"{Root}: {Files:N0} files ({Bytes / 1048576.0:N0} MB); {New:N0} new, {Changed:N0} changed, {Deleted:N0} deleted; " +
          $"{Uploaded:N0} uploaded ({UploadedBytes / 1048576.0:N0} MB), {Recorded:N0} recorded without upload" + (Paused ? "; PAUSED" : "");
}

/// <summary>
/// Incremental folder backup: walks a root, uploads new/changed files and reports the walked set to the catalog.
/// Scans of one root are serialized.
/// </summary>
public sealed partial class FolderBackupEngine
{
    private readonly AgentStateStore _state;
    private readonly DaldeRixApiClient _api;
    private readonly FileUploader _uploader;
    private readonly FolderBackupOptions _opt;
    private readonly ILogger _log;
    private Regex? _exclude;
    private bool _excludeBuiltWithVideos;

    public FolderBackupEngine(AgentStateStore state, DaldeRixApiClient api, FileUploader uploader,
        FolderBackupOptions? options = null, ILogger? log = null)
    {
        _state = state; _api = api; _uploader = uploader;
        _opt = options ?? new FolderBackupOptions();
        _log = log ?? NullLogger.Instance;
    }

    public FolderBackupOptions Options => _opt;

    /// <summary>Does this path (relative, forward slashes) match an exclusion? Matches every path segment against the
    /// patterns, so a pattern also excludes anything inside a matching folder.</summary>
    public bool IsExcluded(string relPath)
    {
        // The pattern is rebuilt when ExcludeVideos flips after the first build.
        if (_exclude is null || _excludeBuiltWithVideos != _opt.ExcludeVideos)
        {
            var patterns = _opt.ExcludeVideos ? _opt.Exclusions.Concat(FolderBackupOptions.VideoPatterns) : _opt.Exclusions;
            // Only * is a wildcard; every other character, ? included, is literal. For example
            // "~$*" becomes ^(~\$.*)$, which matches the whole segment "~$report.docx" but not
            // "a~$b".
            _exclude = new Regex("^(" + string.Join('|', patterns.Select(p =>
                    Regex.Escape(p).Replace("\\*", ".*"))) + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            _excludeBuiltWithVideos = _opt.ExcludeVideos;
        }
        // Splits on both slash kinds, so an excluded folder name excludes everything beneath it.
        return relPath.Split('/', '\\').Any(seg => _exclude.IsMatch(seg));
    }

    // Concurrent scans of one root (a watcher firing while a periodic scan is mid-walk, or a manual scan
    // overlapping both) are serialized per root.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _rootGates =
        new(PathUtil.Comparer);

    /// <summary>Re-enable a paused source.</summary>
    public async Task ResumeAsync(string root, CancellationToken ct = default)
    {
        root = Norm(root);
        _state.SaveFolderSource(root, null, paused: false);
        if (_state.GetFolderSource(root).SourceId is Guid id) await _api.ResumeSourceAsync(id, ct);
    }

    /// <summary>
    /// Trimming the trailing separator makes "D:\Photos\" and "D:\Photos" share one gate and one
    /// state row.
    /// </summary>
    public static string Norm(string root) => Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Is this path an XMP sidecar?</summary>
    public static bool IsSidecar(string relPath) => relPath.EndsWith(".xmp", StringComparison.OrdinalIgnoreCase);

    public async Task<FolderScanReport> ScanAsync(string root, string? label = null, bool confirmMassChange = false,
        bool forceFull = false, bool recentlyChanged = false, CancellationToken ct = default)
    {
        root = Norm(root);
        // A root keeps its gate for the engine's lifetime; gates are never removed.
        var gate = _rootGates.GetOrAdd(root, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try { return await ScanCoreAsync(root, label, confirmMassChange, forceFull, recentlyChanged, ct); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Recorded and Unchanged both mean the service holds the file, so no upload is needed.
    /// </summary>
    internal static bool Accepted(FileReportResult r) => r.Status is FileReportStatus.Recorded or FileReportStatus.Unchanged;
}
