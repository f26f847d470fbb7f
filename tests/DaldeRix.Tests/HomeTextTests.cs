/*
 * Pins down how the agent's status becomes home-screen and tray wording. For each status and
 * connection flag, HomeText.For gives one headline, tone and action. TrayText must reuse that
 * headline and raise attention whenever the home screen does. Further tests fix the tray's order
 * when several problems hold at once, and how HomeText.Classify maps exceptions, inner ones
 * included, to a problem kind.
 */
using System.Net;
using System.Net.Sockets;
using com.dalderix.Agent.Core;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class HomeTextTests
{
    /// <summary>
    /// Baseline healthy status, with a catalog chosen and uploads on; every case below is derived
    /// from it with a with expression.
    /// </summary>
    static readonly AgentStatus Ok = new() { CatalogPath = "/Pictures/Photos.lrcat", UploadsEnabled = true };
    /// <summary>
    /// A paused folder; a copy with Paused = null no longer counts, which is why the three-folder
    /// row reports only two.
    /// </summary>
    static readonly FolderStatus Paused = new("/Photos", 1, 2, null, "Many files went missing", null, true);

    /// <summary>
    /// Builds an errored status from the healthy one and sets LastError so the detail line has text
    /// to show.
    /// </summary>
    static AgentStatus Failed(ProblemKind problem) =>
        Ok with { Activity = SyncActivity.Error, Problem = problem, LastError = "It broke" };

    /// <summary>
    /// Rows are status, connected flag, then the expected headline, tone and action. With connected
    /// false even the healthy status asks to connect. The storage row words 2,500,000,000 used
    /// bytes as 2.5 GB. A missing catalog is recognised from Problem alone, without the Error
    /// activity.
    /// </summary>
    public static TheoryData<AgentStatus, bool, string, HomeTone, HomeAction> Actions => new()
    {
        { Ok, false, "This computer isn't connected", HomeTone.Attention, HomeAction.Connect },
        { Ok with { CatalogPath = null }, true, "Choose a Lightroom catalog", HomeTone.Attention, HomeAction.ChooseCatalog },
        { Failed(ProblemKind.NotConnected), true, "This computer isn't connected", HomeTone.Attention, HomeAction.Connect },
        { Failed(ProblemKind.Offline), true, "Can't reach DaldeRix", HomeTone.Attention, HomeAction.TryAgain },
        { Failed(ProblemKind.StorageFull) with { Quota = new(2_500_000_000, null, default, default) }, true,
            "Storage full: 2.5 GB used", HomeTone.Attention, HomeAction.TryAgain },
        { Failed(ProblemKind.DiskFull), true, "This computer's disk is full", HomeTone.Attention, HomeAction.TryAgain },
        { Failed(ProblemKind.Other), true, "Backup didn't finish", HomeTone.Attention, HomeAction.TryAgain },
        { Ok with { Problem = ProblemKind.CatalogMissing, LastError = "Catalog file not found" }, true,
            "Catalog not found", HomeTone.Attention, HomeAction.ChooseCatalog },
        { Ok with { Folders = [Paused] }, true, "A folder backup is paused", HomeTone.Attention, HomeAction.ResumeFolders },
        { Ok with { Folders = [Paused, Paused with { Paused = null }, Paused] }, true,
            "2 folder backups are paused", HomeTone.Attention, HomeAction.ResumeFolders },
        { Ok with { UploadsEnabled = false }, true, "Photo backup is off", HomeTone.Off, HomeAction.TurnOnBackup },
    };

    /// <summary>
    /// TrayText sees only the status and never the connection flag, so its checks apply only to
    /// connected rows.
    /// </summary>
    [Theory, MemberData(nameof(Actions))]
    public void Each_state_words_its_headline_and_offers_its_one_action(
        AgentStatus s, bool connected, string headline, HomeTone tone, HomeAction action)
    {
        var view = HomeText.For(s, connected);

        Assert.Equal((headline, tone, action), (view.Headline, view.Tone, view.Action));
        Assert.NotNull(view.ActionText);
        // The tray shares the words; photo backup being off is its detail line rather than its headline.
        if (connected) Assert.Contains(headline, TrayText.Tooltip(s));
        // and what asks the person to act turns the tray icon to attention too
        if (connected && tone == HomeTone.Attention) Assert.Equal(TrayState.Attention, TrayText.State(s));
    }

    [Fact]
    public void An_error_is_explained_in_the_detail_line()
    {
        // The detail line carries LastError, but a full vault shows the fixed UploadQuota.Detail
        // text instead; with no Quota set, the headline has no used amount.
        Assert.Equal("It broke", HomeText.For(Failed(ProblemKind.Other), true).Detail);
        Assert.Equal(UploadQuota.Detail, HomeText.For(Failed(ProblemKind.StorageFull), true).Detail);
        Assert.Equal("Storage full", HomeText.For(Failed(ProblemKind.StorageFull), true).Headline);
    }

    /// <summary>
    /// Rows are activity, plugin live flag, whether a last sync time is set, expected headline
    /// (null meaning the up-to-date wording built from that time) and tone; waiting with the plugin
    /// live counts as good rather than working.
    /// </summary>
    [Theory]
    [InlineData(SyncActivity.Syncing, false, false, "Backing up…", HomeTone.Working)]
    [InlineData(SyncActivity.WaitingForLightroomToClose, false, false, "Waiting for Lightroom to close", HomeTone.Working)]
    [InlineData(SyncActivity.WaitingForLightroomToClose, true, false, "Lightroom open, live changes on", HomeTone.Good)]
    [InlineData(SyncActivity.Idle, false, false, "Idle", HomeTone.Good)]
    [InlineData(SyncActivity.Idle, false, true, null, HomeTone.Good)]
    public void Otherwise_it_says_what_the_agent_is_doing_and_offers_nothing(
        SyncActivity activity, bool live, bool synced, string? headline, HomeTone tone)
    {
        // A fixed time, so the expected text is formatted from the same value the status carries,
        // in local short-time form.
        var at = new DateTimeOffset(2026, 3, 1, 9, 30, 0, TimeSpan.Zero);
        var s = Ok with { Activity = activity, PluginLive = live, LastSyncAt = synced ? at : null };
        headline ??= $"Up to date ({at.ToLocalTime():t})";

        // The whole view is compared, so unlike the action cases both remaining fields must be
        // null.
        Assert.Equal(new HomeView(headline, null, tone, HomeAction.None, null), HomeText.For(s, true));
        Assert.Equal(headline, TrayText.Headline(s));
    }

    [Fact]
    public void Tray_puts_a_catalog_choice_then_errors_then_a_full_vault_then_paused_folders()
    {
        // A status with every problem at once: a disk-full error, a Quota with no used bytes and a
        // paused folder. Taking them away one by one shows which one the tray names first.
        var all = Failed(ProblemKind.DiskFull) with { Quota = new(null, null, default, default), Folders = [Paused] };

        Assert.Equal("Choose a Lightroom catalog", TrayText.Headline(all with { CatalogPath = null }));
        Assert.Equal("This computer's disk is full", TrayText.Headline(all));
        var noError = all with { Activity = SyncActivity.Idle, Problem = ProblemKind.None };
        // With no error, a set Quota wins over the paused folder and is worded without an amount
        // when its used bytes are null.
        Assert.Equal("Storage full", TrayText.Headline(noError));
        Assert.Equal("A folder backup is paused", TrayText.Headline(noError with { Quota = null }));
        // Even when the only problem is the full vault, the tray icon asks for attention.
        Assert.Equal(TrayState.Attention, TrayText.State(noError));
    }

    /// <summary>
    /// Network failures count as offline even as an inner exception, or as a timeout under a
    /// cancellation. A bare cancellation and a server-error response count as Other. The third
    /// disk-full row's message says nothing of space, so its HResult decides the kind.
    /// </summary>
    public static TheoryData<Exception, ProblemKind> Exceptions => new()
    {
        { new NotConnectedException(), ProblemKind.NotConnected },
        { new QuotaExceededException("PUT failed: storage full", null, null), ProblemKind.StorageFull },
        { new HttpRequestException("No route to host"), ProblemKind.Offline },
        { new SocketException((int)SocketError.ConnectionRefused), ProblemKind.Offline },
        { new TaskCanceledException("Timed out", new TimeoutException()), ProblemKind.Offline },
        { new InvalidOperationException("Upload failed", new SocketException()), ProblemKind.Offline },
        { new IOException("No space left on device", 28), ProblemKind.DiskFull },
        { new IOException("There is not enough space on the disk.", unchecked((int)0x80070070)), ProblemKind.DiskFull },
        { new IOException("Reached the end of the file.", unchecked((int)0x80070027)), ProblemKind.DiskFull },
        { new FileNotFoundException("Gone", "Photos.lrcat"), ProblemKind.CatalogMissing },
        { new DirectoryNotFoundException(), ProblemKind.CatalogMissing },
        { new HttpRequestException("Server error", null, HttpStatusCode.InternalServerError), ProblemKind.Other },
        { new TaskCanceledException(), ProblemKind.Other },
        { new IOException("Sharing violation"), ProblemKind.Other },
        { new InvalidOperationException(), ProblemKind.Other },
    };

    [Theory, MemberData(nameof(Exceptions))]
    public void Classify_tells_the_kind_of_problem(Exception ex, ProblemKind kind) =>
        Assert.Equal(kind, HomeText.Classify(ex));
}
