using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace com.dalderix.Agent;

/// <summary>
/// The agent's one page after setup. It says what state the backup is in,
/// and the finer points stay behind Settings.
/// </summary>
public partial class HomePage : ContentPage
{
    private readonly AgentService _agent;
    private readonly IDeviceKeyStore _keys;
    /// <summary>
    /// Kept in a field so the very same delegate can be removed in OnHandlerChanged; a fresh lambda
    /// there would not match, and the page would stay subscribed.
    /// </summary>
    private readonly Action<AgentStatus> _onStatus;

    private HomeView? _view;
    /// <summary>
    /// Assumed connected until OnAppearing has read the key store, so the first render doesn't
    /// flash the not-connected state.
    /// </summary>
    private bool _connected = true;

    public HomePage(AgentService agent, IDeviceKeyStore keys)
    {
        InitializeComponent();
        _agent = agent;
        _keys = keys;
        // Status changes can arrive from the sync running under Task.Run, so rendering is posted
        // to the main thread.
        _onStatus = s => MainThread.BeginInvokeOnMainThread(() => Render(s));
        agent.StatusChanged += _onStatus;
        Render(agent.Status);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _connected = !string.IsNullOrEmpty(await _keys.GetAsync());
        Render(_agent.Status);
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // A null handler means the page has left the window; unsubscribing stops the agent
        // rendering into it and holding it alive.
        if (Handler is null) _agent.StatusChanged -= _onStatus;
    }

    private void Render(AgentStatus s)
    {
        // Kept so OnAction acts on the action that was on screen at the last render.
        _view = HomeText.For(s, _connected);
        HeadlineLabel.Text = _view.Headline;
        HeadlineLabel.TextColor = Color(_view.Tone switch
        {
            HomeTone.Good => "Good",
            HomeTone.Working => "Primary",
            HomeTone.Attention => "Safelight",
            _ => "WarmGrey",
        });
        DetailLabel.Text = _view.Detail;
        DetailLabel.IsVisible = _view.Detail is not null;
        LastBackupLabel.Text = s.LastSyncAt is { } at ? Ago(at) : "Not yet";
        ActionButton.Text = _view.ActionText;
        ActionButton.IsVisible = _view.Action != HomeAction.None;
        BackUpNowButton.IsEnabled = s.Activity != SyncActivity.Syncing;
    }

    /// <summary>
    /// Throws if the key is missing from the app resources or isn't a Color.
    /// </summary>
    private static Color Color(string key) => (Color)Application.Current!.Resources[key]!;

    /// <summary>
    /// Relative age of the last backup. 90 seconds reads "Just now", 45 minutes "45 minutes ago",
    /// 90 minutes "An hour ago", 5 hours "5 hours ago", and three days a local date such as "Mar
    /// 4". A time in the future also reads "Just now".
    /// </summary>
    private static string Ago(DateTimeOffset t)
    {
        var since = DateTimeOffset.UtcNow - t;
        if (since.TotalMinutes < 2) return "Just now";
        if (since.TotalHours < 1) return $"{(int)since.TotalMinutes} minutes ago";
        if (since.TotalDays < 1)
            return (int)since.TotalHours == 1 ? "An hour ago" : $"{(int)since.TotalHours} hours ago";
        return t.ToLocalTime().ToString("MMM d");
    }

    private async void OnAction(object? sender, EventArgs e)
    {
        switch (_view?.Action)
        {
            case HomeAction.Connect:
                if (Handler?.MauiContext?.Services.GetService<RestorePage>() is { } restore)
                    await Navigation.PushAsync(restore);
                break;
            case HomeAction.ChooseCatalog:
                // The filter is the check: only a file ending in .lrcat is
                // recorded as the catalog.
                var picked = await Pickers.PickCatalogAsync();
                if (picked is null) break;
                if (picked.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase))
                {
                    _agent.CatalogPath = picked;
                }
                else
                {
                    await DisplayAlertAsync("That isn't a catalog",
                        "Choose a Lightroom Classic catalog: a file whose name ends in .lrcat.", "OK");
                }
                break;
            case HomeAction.ResumeFolders:
                await ResumeFoldersAsync(this, _agent);
                break;
            case HomeAction.TryAgain:
                // The same thing as the button, in case somebody taps the row.
                OnBackUpNow(sender, e);
                break;
            case HomeAction.TurnOnBackup:
                await OpenSettingsAsync();
                break;
        }
    }

    /// <summary>
    /// Asks, folder by folder, whether each paused folder should be backed up again.
    /// </summary>
    internal static async Task ResumeFoldersAsync(Page page, AgentService agent)
    {
        // Copied with ToList so the set stays fixed while each dialog waits and the status changes
        // underneath.
        foreach (var f in agent.Status.Folders.Where(f => f.Paused is not null).ToList())
        {
            var go = await page.DisplayAlertAsync(
                "Resume backing up this folder?", f.Root + "\n\n" + f.Paused + "\n\n" +
                "Only resume if the disk is connected and you meant to change or delete " +
                "these files. Deleted files can still be restored for a while.",
                "Resume", "Cancel");
            if (go)
            {
                // Off the UI thread, so the window doesn't freeze for the
                // whole backup. A disk that isn't there or a service out of
                // reach is said, not thrown out of the button.
                try { await Task.Run(() => agent.ResumeFolderAsync(f.Root, true)); }
                catch (Exception ex) { await page.DisplayAlertAsync("Couldn't resume this folder", ex.Message, "OK"); }
            }
        }
    }

    private async void OnBackUpNow(object? sender, EventArgs e)
    {
        try
        {
            // Disabled before the await so a second tap can't start another run; the render in
            // finally sets it again from the status.
            BackUpNowButton.IsEnabled = false;
            // Off the UI thread, on purpose: awaiting it directly ran every
            // stage on the main thread and froze the window for the whole backup.
            await Task.Run(() => _agent.SyncNowAsync());
        }
        catch (CatalogInUseException)
        {
            // The page describes this through the status it renders.
        }
        catch (Exception ex) when (ex is not CatalogInUseException)
        {
            // A failed backup is not an unhandled throw; the status shows it.
        }
        finally
        {
            Render(_agent.Status);
        }
    }

    private async void OnOpenSite(object? sender, EventArgs e)
    {
        await Launcher.Default.OpenAsync(new Uri(Site.Url));
    }

    private async void OnSettings(object? sender, EventArgs e) => await OpenSettingsAsync();

    private async Task OpenSettingsAsync()
    {
        if (Handler?.MauiContext?.Services.GetService<SettingsPage>() is { } page)
            await Navigation.PushAsync(page);
    }
}
