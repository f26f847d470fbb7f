/*
 * Keeps the settings screen in step with the agent. The constructor copies the agent's current
 * options into switches, a speed picker and a server entry, and each handler writes a change back
 * to the agent, the login item or stored preferences. Status updates come through the agent's
 * StatusChanged event and are redrawn by Render on the main thread. OnAppearing reads the key
 * store again each time the page is shown, then refreshes the account text and the plug-in row.
 * Most toggle handlers return early when the new value matches the stored one, so values set in
 * the constructor are not written back.
 */
using com.dalderix.Agent.Core;
using Microsoft.Extensions.DependencyInjection;

namespace com.dalderix.Agent;

public partial class SettingsPage : ContentPage
{
    // 0 = no limit.
    private static readonly (string Label, int KBps)[] Speeds =
    [
        ("No limit", 0),
        ("Fast (5 MB/s)", 5_000),
        ("Medium (1 MB/s)", 1_000),
        ("Slow (250 KB/s)", 250),
    ];

    private readonly AgentService _agent;
    private readonly PluginInstaller _plugin;
    private readonly IDeviceKeyStore _keys;
    private readonly SyncEngine _engine;
    private readonly UpdateService _updates;
    /// <summary>
    /// Created by the page itself rather than passed in, so the login switch reads and writes it
    /// directly.
    /// </summary>
    private readonly LoginItem _login = new();
    /// <summary>
    /// Kept in a field because unsubscribing needs the same delegate instance, and a new lambda
    /// would not match.
    /// </summary>
    private readonly Action<AgentStatus> _onStatus;

    public SettingsPage(AgentService agent, PluginInstaller plugin, IDeviceKeyStore keys, SyncEngine engine, UpdateService updates)
    {
        InitializeComponent();
        _agent = agent;
        _plugin = plugin;
        _keys = keys;
        _engine = engine;
        _updates = updates;

        UploadSwitch.IsToggled = agent.UploadsEnabled;
        // The switch means "include videos" while the agent stores an exclusion, so the value is
        // inverted here and again in OnVideosToggled.
        VideosSwitch.IsToggled = !agent.ExcludeVideos;
        LoginSwitch.IsToggled = _login.IsEnabled;

        // An empty stored value means no override; the placeholder then shows the address built
        // into the app.
        ApiEntry.Text = Preferences.Default.Get<string>("ApiBaseUrl", "");
        ApiEntry.Placeholder = MauiProgram.BuildApiBaseUrl;

        foreach (var (label, _) in Speeds) SpeedPicker.Items.Add(label);
        // FindIndex gives -1 when no preset matches, for example a stored 2,000 KB/s.
        var selected = Array.FindIndex(Speeds, s => s.KBps == agent.MaxUploadKBps);
        if (selected < 0) // A value nobody offered; show it rather than pretend.
        {
            SpeedPicker.Items.Add($"Custom ({agent.MaxUploadKBps:N0} KB/s)");
            // The custom entry comes after the four presets, so its index is Speeds.Length (4);
            // OnSpeedChanged ignores that index, so the custom value stays until a preset is
            // picked.
            selected = Speeds.Length;
        }
        SpeedPicker.SelectedIndex = selected;

        VersionLabel.Text = _updates.Describe();

        // StatusChanged may be raised off the UI thread, so each update is posted to the main
        // thread before it touches controls.
        _onStatus = status => MainThread.BeginInvokeOnMainThread(() => Render(status));
        agent.StatusChanged += _onStatus;
        // Draws the current status at once instead of waiting for the first event.
        Render(agent.Status);
        RenderPlugin();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The computer counts as connected when the key store returns a non-empty value.
        var connected = !string.IsNullOrEmpty(await _keys.GetAsync());
        AccountLabel.Text = connected
            ? $"This computer backs up as “{_engine.Options.DeviceName}”."
            : "This computer isn't connected to an account.";
        ConnectButton.Text = connected ? "Connect to a different account…" : "Connect…";
        RenderPlugin();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // A null Handler means the page is being torn down; unsubscribing stops the agent from
        // holding the page and rendering into it.
        if (Handler is null) _agent.StatusChanged -= _onStatus;
    }

    private void Render(AgentStatus s)
    {
        CatalogLabel.Text = s.CatalogPath is null
            ? "None chosen"
            : $"{Path.GetFileNameWithoutExtension(s.CatalogPath)} ({SetupPage.ShortFolder(s.CatalogPath)})";

        FoldersStack.Clear();
        foreach (var f in s.Folders)
        {
            var text = $"{SetupPage.ShortFolder(Path.Combine(f.Root, "x"))}   {f.Protected:N0} of {f.Known:N0} files backed up";
            // A paused folder gets a suffix and the Safelight colour; other folders keep the
            // style's default colour.
            if (f.Paused is not null) text += "  ·  paused";
            FoldersStack.Add(new Label
            {
                Text = text, Style = (Style)Application.Current!.Resources["Muted"],
                TextColor = f.Paused is not null ? (Microsoft.Maui.Graphics.Color)Application.Current.Resources["Safelight"] : null,
            });
        }
        // With no folders listed, the placeholder text depends on whether photo uploads are on.
        if (s.Folders.Count == 0)
            FoldersStack.Add(new Label
            {
                Text = s.UploadsEnabled ? "Added after the first backup." : "Off while photo backup is off.",
                Style = (Style)Application.Current!.Resources["Muted"],
            });
        ResumeButton.IsVisible = s.Folders.Any(f => f.Paused is not null);
        // A full resync cannot be started while a sync is already running.
        FullResyncButton.IsEnabled = s.Activity != SyncActivity.Syncing;

        // Entries are joined with newlines, and empty entries are dropped, so a missing last
        // report leaves no blank line.
        DetailsLabel.Text = string.Join('\n', new[]
        {
            "Catalog: " + (s.CatalogPath ?? "—"),
            $"Photos in the catalog: {s.PhotosSynced:N0}; waiting to send: {s.PendingBatches} batches",
            $"Files: {s.Files.Uploaded:N0} originals and {s.Files.Previews:N0} previews uploaded of {s.Files.Total:N0}; {s.Files.Cloud:N0} not on this computer",
            s.Server is { } server ? $"Server: {server}" : "Server: not checked yet",
            s.LastReport is { } r
                ? $"Last catalog read: {r.Upserts} changed, {r.Deletes} removed, {r.Batches} batches in {r.Elapsed.TotalSeconds:0.0}s{(r.FullScan ? " (full)" : "")}"
                : "",
            "Plug-in: " + (s.PluginLive ? "connected" : "not connected") + "; Lightroom: " + (s.Lightroom?.ToString() ?? "—"),
        }.Where(l => l.Length > 0));

        ErrorLabel.Text = s.LastError is { } err ? "Last error: " + err : "";
        ErrorLabel.IsVisible = s.LastError is not null;
    }

    private void RenderPlugin(string? note = null)
    {
        // Without the plug-in source there is nothing to install, so the button is hidden and
        // state is not checked.
        if (!_plugin.SourceAvailable)
        {
            PluginInstallLabel.Text = "Not included in this build.";
            PluginInstallButton.IsVisible = false;
            return;
        }

        var state = _plugin.State();
        // A note from the caller, such as the message after an install, replaces the state text.
        PluginInstallLabel.Text = note ?? state switch
        {
            PluginInstallState.UpdateAvailable => "A newer version is ready.",
            PluginInstallState.NotInstalled => "Not added. With it, your edits are saved while Lightroom is open.",
            _ => "Added. Lightroom loads it when it starts.",
        };
        PluginInstallButton.Text = state == PluginInstallState.UpdateAvailable ? "Update" : "Add to Lightroom";
        // The button shows for NotInstalled and UpdateAvailable and is hidden only when the
        // plug-in is up to date.
        PluginInstallButton.IsVisible = state != PluginInstallState.UpToDate;
    }

    private async void OnInstallPlugin(object? sender, EventArgs e)
    {
        try
        {
            // Install runs on the thread pool so the UI stays responsive; its exceptions come back
            // through the await into the catch.
            await Task.Run(_plugin.Install);
            RenderPlugin("Added. If Lightroom is open, quit and reopen it to load the plug-in.");
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Couldn't add the plug-in", $"{error.Message}\n\nFolder: {_plugin.ModulesDirectory}", "OK");
        }
    }

    private async void OnChangeCatalog(object? sender, EventArgs e)
    {
        var catalog = await Pickers.PickCatalogAsync();
        if (catalog is null) return;
        // The extension check ignores case, so a name ending in .LRCAT is accepted.
        if (!catalog.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlertAsync(
                "That isn't a catalog",
                "Choose a Lightroom Classic catalog: a file whose name ends in .lrcat.",
                "OK");
            return;
        }
        _agent.CatalogPath = catalog;
    }

    private async void OnUploadToggled(object? sender, ToggledEventArgs e)
    {
        // This guard also ends the second call that follows the revert below: setting the switch
        // back to true raises Toggled with true, which matches UploadsEnabled.
        if (e.Value == _agent.UploadsEnabled) return;
        // Turning this off is the one choice here that stops the backup, so it gets asking about.
        if (!e.Value && !await DisplayAlertAsync(
            "Stop backing up photo files?",
            "New and changed photos won't be backed up until you turn this on again. What's already backed up stays.",
            "Turn off", "Cancel"))
        {
            UploadSwitch.IsToggled = true;
            return;
        }
        _agent.UploadsEnabled = e.Value;
    }

    private void OnVideosToggled(object? sender, ToggledEventArgs e)
    {
        // Writes only when the shown and stored values disagree, for example when the switch is
        // turned on while ExcludeVideos is still true.
        if (e.Value == _agent.ExcludeVideos) _agent.ExcludeVideos = !e.Value;
    }

    private async void OnAddFolder(object? sender, EventArgs e)
    {
        var folder = await Pickers.PickFolderAsync();
        // A cancelled pick, or a folder that no longer exists, changes nothing.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        if (_agent.ExtraFolders.Contains(folder)) return;
        // Assigns a new collection instead of adding in place, so the ExtraFolders setter runs.
        _agent.ExtraFolders = [.. _agent.ExtraFolders, folder];
    }

    private async void OnResumeFolders(object? sender, EventArgs e)
        => await HomePage.ResumeFoldersAsync(this, _agent);

    private void OnSpeedChanged(object? sender, EventArgs e)
    {
        var i = SpeedPicker.SelectedIndex;
        // The custom entry's index falls outside Speeds and is ignored.
        if (i >= 0 && i < Speeds.Length) _agent.MaxUploadKBps = Speeds[i].KBps;
    }

    private void OnLoginToggled(object? sender, ToggledEventArgs e)
    {
        if (e.Value == _login.IsEnabled) return;
        // Enabling registers the path of the running executable.
        if (e.Value && Environment.ProcessPath is { } exe) _login.Enable(exe);
        else _login.Disable();
    }

    private async void OnCheckUpdates(object? sender, EventArgs e)
    {
        // The button stays disabled during the check so that checks cannot overlap; the result
        // text then replaces "Checking…".
        UpdateButton.IsEnabled = false;
        VersionLabel.Text = "Checking…";
        VersionLabel.Text = await _updates.CheckNowAsync();
        UpdateButton.IsEnabled = true;
    }

    private async void OnConnectOrRestore(object? sender, EventArgs e)
    {
        // RestorePage is resolved from the service container on each tap; if it cannot be
        // resolved, nothing happens.
        if (Handler?.MauiContext?.Services.GetService<RestorePage>() is { } restore)
            await Navigation.PushAsync(restore);
    }

    private async void OnOpenSite(object? sender, EventArgs e)
        => await Launcher.Default.OpenAsync(new Uri(Site.Url));

    private void OnToggleAdvanced(object? sender, EventArgs e)
    {
        AdvancedCard.IsVisible = !AdvancedCard.IsVisible;
        AdvancedToggle.Text = AdvancedCard.IsVisible ? "Hide advanced settings" : "Show advanced settings";
    }

    private async void OnSaveServer(object? sender, EventArgs e)
    {
        var text = ApiEntry.Text?.Trim() ?? "";
        // An empty entry clears the override; anything else must parse as an absolute URI.
        if (text.Length > 0 && !Uri.TryCreate(text, UriKind.Absolute, out _))
        {
            await DisplayAlertAsync("Not an address", "Type a full address like https://dalderix.example/, or leave it empty.", "OK");
            return;
        }
        if (text.Length == 0) Preferences.Default.Remove("ApiBaseUrl");
        else Preferences.Default.Set("ApiBaseUrl", text);
        // The saved address is used only after a restart, as the alert tells the user.
        await DisplayAlertAsync("Saved", "Quit and reopen DaldeRix to use it.", "OK");
    }

    private async void OnFullResync(object? sender, EventArgs e)
    {
        // A request that timed out is a failed resync too; the status shows it.
        try { await Task.Run(() => _agent.SyncNowAsync(true)); }
        catch (Exception) { }
    }

    private async void OnShowLog(object? sender, EventArgs e)
    {
        var dir = Path.GetDirectoryName(MauiProgram.LogFile)!;
        await Launcher.Default.OpenAsync(new Uri("file://" + dir.Replace('\\', '/').TrimStart('/').Insert(0, "/")));
    }
}
