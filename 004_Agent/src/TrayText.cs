using System.Linq;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// What the tray icon and its menu say, boiled down from the agent's <see cref="AgentStatus"/>. No UI
/// dependencies, so the headline logic is straightforward to drive from a test. <c>TrayHost</c> maps
/// <see cref="State"/> to the icon and writes the rest out; the menu's status lines come from the same place.
/// </summary>
/// <remarks>
/// The icon only has three states, so anything the person needs to <i>do</i> shows as attention and the
/// menu explains exactly what that means. Several of those need doing rather than fixing, like choosing a
/// catalog or getting the storage back after it filled up.
/// </remarks>
public static class TrayText
{
    /// <summary>
    /// Attention for an error, a missing catalog choice or catalog, a full vault or a paused folder; busy
    /// while syncing; otherwise ok.
    /// </summary>
    public static TrayState State(AgentStatus s)
    {
        // A quota problem raises attention even with uploads off, although the headline mentions
        // it only while uploads are on.
        if (s.Activity == SyncActivity.Error || s.CatalogPath == null || s.Problem == ProblemKind.CatalogMissing
            || s.Quota is not null || s.Folders.Any(f => f.Paused != null))
            return TrayState.Attention;
        return s.Activity == SyncActivity.Syncing ? TrayState.Busy : TrayState.Ok;
    }

    /// <summary>
    /// The one line the tray shows. A missing catalog choice comes first, then errors and a missing
    /// catalog (worded by <see cref="HomeText"/>), then a full vault while uploads are on, then paused
    /// folders, and finally what the agent is doing.
    /// </summary>
    public static string Headline(AgentStatus s)
    {
        // The order matters: a missing catalog choice, an error or a missing catalog outranks the
        // quota and paused folders.
        if (s.CatalogPath == null || s.Activity == SyncActivity.Error || s.Problem == ProblemKind.CatalogMissing)
            return HomeText.For(s, true).Headline;
        if (s.Quota is { } storage && s.UploadsEnabled) return UploadQuota.Headline(storage);
        int paused = s.Folders.Count(f => f.Paused != null);
        return paused > 0 ? HomeText.Paused(paused) : HomeText.Doing(s);
    }

    public static string? Detail(AgentStatus s)
    {
        // The backup-off line wins over the quota line.
        if (!s.UploadsEnabled) return HomeText.BackupOff;
        if (s.Quota is not null) return UploadQuota.Detail;
        // With no server figures, or zero originals, there is no detail line.
        if (s.Server is not { Originals: > 0 } server) return null;
        return $"{server.OriginalsSafe:N0} of {server.Originals:N0} originals backed up";
    }

    /// <summary>Tooltips are capped at 127 characters on Windows; longer ones are silently dropped.</summary>
    public static string Tooltip(AgentStatus s)
    {
        var text = "DaldeRix: " + Headline(s) + (Detail(s) is { } d ? "\n" + d : "");
        // 126 characters plus the ellipsis makes 127. A 200-character text is cut to exactly 127.
        return text.Length <= 127 ? text : text[..126] + "…";
    }
}
