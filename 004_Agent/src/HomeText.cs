using System.Net.Sockets;

namespace com.dalderix.Agent.Core;

/// <summary>What the primary action button does. One action, not a tooltip and not a third surface.</summary>
/// <remarks>
/// Each state carries the action it has: an error offers a retry only, a missing catalog offers choosing
/// one, and an idle agent offers nothing.
/// </remarks>
public enum HomeAction { None, Connect, ChooseCatalog, ResumeFolders, TryAgain, TurnOnBackup }

/// <summary>What the Home screen's panel needs to show away from the tray: colours only, no renderer.</summary>
public enum HomeTone { Good, Working, Attention, Off }

/// <summary>What the Home screen shows: one headline, a detail line, a tone, and the one action with its button text.</summary>
public sealed record HomeView(string Headline, string? Detail, HomeTone Tone, HomeAction Action, string? ActionText);

/// <summary>The Home screen's wording, and the kind of problem an exception is.</summary>
public static class HomeText
{
    /// <summary>
    /// Shared so other text can match this headline.
    /// </summary>
    internal const string BackupOff = "Photo backup is off";

    /// <summary>
    /// Not connected first, then a missing catalog choice, then an error or a missing catalog, paused
    /// folders, photo backup being off, and finally what the agent is doing, which needs no action.
    /// </summary>
    public static HomeView For(AgentStatus s, bool connected)
    {
        // No connection outranks every other state.
        if (!connected) return NotConnected;
        if (s.CatalogPath == null)
            return new("Choose a Lightroom catalog", "DaldeRix backs up the catalog you choose and the photos in it.",
                HomeTone.Attention, HomeAction.ChooseCatalog, "Choose catalog…");
        // A missing catalog is shown even while Activity isn't Error.
        if (s.Activity == SyncActivity.Error || s.Problem == ProblemKind.CatalogMissing)
            return s.Problem switch
            {
                ProblemKind.NotConnected => NotConnected,
                ProblemKind.CatalogMissing => new("Catalog not found", "It may have moved, or its disk isn't connected.",
                    HomeTone.Attention, HomeAction.ChooseCatalog, "Choose catalog…"),
                ProblemKind.Offline => Retry("Can't reach DaldeRix",
                    "Check the internet connection. Backup carries on by itself once it's back."),
                ProblemKind.StorageFull => Retry(s.Quota is { } q ? UploadQuota.Headline(q) : "Storage full",
                    UploadQuota.Detail),
                ProblemKind.DiskFull => Retry("This computer's disk is full", "Make some room on it, then try again."),
                _ => Retry("Backup didn't finish", s.LastError),
            };
        // A folder counts as paused whenever Paused is set.
        int paused = s.Folders.Count(f => f.Paused != null);
        if (paused > 0)
            return new(Paused(paused), "Nothing more is backed up from there until you say so.",
                HomeTone.Attention, HomeAction.ResumeFolders, "Resume…");
        if (!s.UploadsEnabled)
            return new(BackupOff, "Only your edits, keywords and collections are backed up.",
                HomeTone.Off, HomeAction.TurnOnBackup, "Turn on…");
        // The Working tone is used only while syncing, or while waiting for Lightroom with no live
        // plug-in.
        var busy = s.Activity == SyncActivity.Syncing
            || (s.Activity == SyncActivity.WaitingForLightroomToClose && !s.PluginLive);
        return new(Doing(s), TrayText.Detail(s), busy ? HomeTone.Working : HomeTone.Good, HomeAction.None, null);
    }

    /// <summary>
    /// Arms run in order, and the wrapper is unwrapped last, so a known outer type wins over its
    /// inner one. A cancellation without an inner TimeoutException falls through to its inner
    /// exception or to Other.
    /// </summary>
    public static ProblemKind Classify(Exception ex) => ex switch
    {
        NotConnectedException => ProblemKind.NotConnected,
        QuotaExceededException => ProblemKind.StorageFull,
        // A refusal has a status code; a connection that never got one does not.
        HttpRequestException { StatusCode: null } or SocketException
            or TaskCanceledException { InnerException: TimeoutException } => ProblemKind.Offline,
        // ENOSPC on Unix; ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows.
        IOException { HResult: 28 or unchecked((int)0x80070070) or unchecked((int)0x80070027) } => ProblemKind.DiskFull,
        FileNotFoundException or DirectoryNotFoundException => ProblemKind.CatalogMissing,
        { InnerException: { } inner } => Classify(inner),
        _ => ProblemKind.Other,
    };

    /// <summary>
    /// 1 gives the singular sentence, and 3 gives "3 folder backups are paused".
    /// </summary>
    internal static string Paused(int folders) =>
        folders == 1 ? "A folder backup is paused" : $"{folders} folder backups are paused";

    /// <summary>What the agent is doing when nothing needs the person.</summary>
    internal static string Doing(AgentStatus s) => s.Activity switch
    {
        SyncActivity.Syncing => "Backing up…",
        SyncActivity.WaitingForLightroomToClose =>
            // While plugin-written catalogs stream changes straight through, Lightroom being open
            // is normal rather than a condition, so the headline says so instead of implying a
            // wait that is not happening.
            s.PluginLive ? "Lightroom open, live changes on" : "Waiting for Lightroom to close",
        _ => s.LastSyncAt is { } at ? $"Up to date ({at.ToLocalTime():t})" : "Idle"
    };

    /// <summary>
    /// One shared instance, which works because the record is immutable.
    /// </summary>
    private static readonly HomeView NotConnected = new("This computer isn't connected",
        "Connect it to your DaldeRix account to start backing up.", HomeTone.Attention, HomeAction.Connect, "Connect…");

    private static HomeView Retry(string headline, string? detail) =>
        new(headline, detail, HomeTone.Attention, HomeAction.TryAgain, "Try again");
}
