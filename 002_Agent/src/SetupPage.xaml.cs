/*
 * Runs a five-view setup wizard in which only the view at index _step is visible. Next advances
 * one view, but skips the connect view when a device key is already stored. The connect view pairs
 * the device by showing a code and waiting for it to be accepted. The catalog view lists the
 * catalogs that were found, plus the one the service already watches. Finishing writes the options
 * to the agent service, may install the plug-in and set start-at-login, marks setup done and
 * starts the first sync in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.dalderix.Agent.Core;
using com.dalderix.Core;
using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent;

/// <summary>
/// Welcome, connect, catalog, options, done.
/// </summary>
public partial class SetupPage : ContentPage
{
    readonly AgentService _agent;
    readonly DaldeRixApiClient _api;
    readonly IDeviceKeyStore _keys;
    readonly AgentStateStore _state;
    readonly SyncEngine _engine;
    readonly PluginInstaller _plugin;
    readonly ILogger<SetupPage>? _log;
    /// <summary>
    /// Order matters: Show uses the array index as the step number, so 0 is welcome, 2 is catalog
    /// and 4 is done.
    /// </summary>
    readonly View[] _steps;

    int _step;
    /// <summary>
    /// The selected catalog path, null until a choice is selected; OnFinish copies it to the agent.
    /// </summary>
    string? _catalog;
    string? _connectUrl;
    /// <summary>
    /// Cancels the pairing wait; it is replaced on each show-code click and cancelled when the page
    /// disappears.
    /// </summary>
    CancellationTokenSource? _cts;

    public SetupPage(AgentService agent, DaldeRixApiClient api, IDeviceKeyStore keys,
        AgentStateStore state, SyncEngine engine, PluginInstaller plugin, ILogger<SetupPage>? log = null)
    {
        InitializeComponent();
        _agent = agent;
        _api = api;
        _keys = keys;
        _state = state;
        _engine = engine;
        _plugin = plugin;
        _log = log;
        _steps = [WelcomeStep, ConnectStep, CatalogStep, OptionsStep, DoneStep];

        // OnFinish installs only when this row is visible, so hiding it also turns the install
        // off.
        PluginRow.IsVisible = _plugin.SourceAvailable && _plugin.State() != PluginInstallState.UpToDate;
        // The switch means "include videos", so it is the inverse of ExcludeVideos; OnFinish
        // inverts it back.
        VideosSwitch.IsToggled = !agent.ExcludeVideos;

        // A development build can start at a later step.
        var arg = DevArg("--setup-step");
        // A missing or non-numeric value starts at the welcome view.
        Show(arg != null && int.TryParse(arg, out var step) ? step : 0);
    }

    /// <summary>
    /// The value following a command-line flag. Only development builds read it.
    /// </summary>
    internal static string? DevArg(string name)
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, name);
        // Gives null unless this is a development build and a value follows the flag; e.g. [exe,
        // "--setup-step", "2"] gives "2", while the flag as the last argument gives null.
        return UpdateService.IsDevelopmentBuild && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    void Show(int step)
    {
        _step = step;
        for (var i = 0; i < _steps.Length; i++)
            _steps[i].IsVisible = i == step;
        // Only the three middle views are counted: step 1 shows "STEP 1 OF 3", while welcome and
        // done get an empty label.
        StepLabel.Text = step is > 0 and < 4 ? $"STEP {step} OF 3" : "";
        // The list is rebuilt on every visit, and LoadCatalogs keeps any earlier choice selected.
        if (step == 2) LoadCatalogs();
    }

    async void OnNext(object? sender, EventArgs e)
    {
        var next = _step + 1;
        // A stored key means the device is already paired, so the wizard goes straight to the
        // catalog view.
        if (next == 1 && !string.IsNullOrEmpty(await _keys.GetAsync()))
            next = 2; // Already connected
        Show(next);
    }

    async void OnShowCode(object? sender, EventArgs e)
    {
        // Cancels any earlier wait first, so an old code cannot later move the wizard on.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var pairer = new DevicePairer(_api, _keys, _state);

        ConnectErrorLabel.IsVisible = false;
        // Disabled while the request runs to block double clicks; the finally block re-enables it.
        ShowCodeButton.IsEnabled = false;
        try
        {
            var options = _engine.Options;
            var start = await pairer.StartAsync(options.DeviceName, options.Platform, options.AgentVersion, _cts.Token);
            _connectUrl = start.ConnectUrl;
            CodeLabel.Text = start.Code;
            CodeHintLabel.Text = $"Go to {start.ConnectUrl.Replace("https://", "")}, sign in, "
                + $"and type this code. It works until {start.ExpiresAt.ToLocalTime():t}.";
            CodeCard.IsVisible = true;
            ShowCodeButton.IsVisible = false;

            // False means the code expired before anyone entered it; true moves on to the catalog
            // view.
            if (await pairer.WaitAsync(start, _cts.Token))
                Show(2);
            else
                ShowConnectError("That code ran out of time. Show a new one.");
        }
        // Cancelled here: the page went away. A request that timed out is a failure to say.
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Timeouts and network errors both land here and are logged; any other exception is
            // not caught here.
            _log?.LogWarning(ex, "Pairing failed");
            ShowConnectError("Can't reach DaldeRix. Check your internet connection and try again.");
        }
        finally
        {
            ShowCodeButton.IsEnabled = true;
        }
    }

    void ShowConnectError(string text)
    {
        // Brings the button back with new text so the user can ask for a fresh code.
        CodeCard.IsVisible = false;
        ShowCodeButton.IsVisible = true;
        ShowCodeButton.Text = "Show a new code";
        ConnectErrorLabel.Text = text;
        ConnectErrorLabel.IsVisible = true;
    }

    async void OnOpenConnect(object? sender, EventArgs e)
    {
        // Stays null until a code has been shown, so the click does nothing before then.
        if (_connectUrl is not null)
            await Launcher.Default.OpenAsync(new Uri(_connectUrl));
    }

    async void OnSignUp(object? sender, EventArgs e) => await Launcher.Default.OpenAsync(new Uri(Site.Url));

    void LoadCatalogs()
    {
        IReadOnlyList<string> catalogs;
        try
        {
            catalogs = new CatalogFinder().Find();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Looking for catalogs failed");
            // A failed search counts as no catalogs, so the page still offers the file chooser.
            catalogs = [];
        }

        // The catalog the service already watches goes first, even if it lives in an odd place.
        if (_agent.CatalogPath is { } current && !catalogs.Contains(current))
            catalogs = [current, .. catalogs];

        // The text is chosen after the watched catalog is added, so that catalog alone gives the
        // one-catalog text.
        CatalogIntroLabel.Text = catalogs.Count switch
        {
            0 => "DaldeRix didn't find a Lightroom Classic catalog on this computer. " +
                 "Choose yours (a file ending in .lrcat).",
            1 => "This is the catalog Lightroom uses. If you use another one, choose it instead.",
            _ => "Lightroom has used these catalogs. Choose the one you work in; the first is the one it opens.",
        };

        // Clears first because this runs on every visit to the catalog view.
        CatalogChoices.Clear();
        foreach (var catalog in catalogs)
            AddCatalogChoice(catalog, selected: catalog == (_catalog ?? catalogs[0]));
    }

    void AddCatalogChoice(string path, bool selected)
    {
        var radio = new RadioButton
        {
            Content = $"{System.IO.Path.GetFileNameWithoutExtension(path)}   ({ShortFolder(path)})",
            Value = path,
            GroupName = "catalog",
            IsChecked = selected,
        };
        // Only a check (e.Value true) changes the choice; the unchecking of the other buttons in
        // the group is ignored.
        radio.CheckedChanged += (_, e) => { if (e.Value) Select(path); };
        CatalogChoices.Add(radio);
        // The handler is attached after IsChecked was set, so it never saw that change; Select is
        // called directly instead.
        if (selected)
            Select(path);
    }

    void Select(string path)
    {
        _catalog = path;
        // Next stays disabled until some catalog has been selected.
        CatalogNextButton.IsEnabled = true;
    }

    async void OnChooseCatalog(object? sender, EventArgs e)
    {
        var path = await Pickers.PickCatalogAsync();
        if (path is null)
            return;
        // The check ignores case, so "Photos.LRCAT" is accepted.
        if (!path.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlertAsync("That isn't a catalog", "Choose a Lightroom Classic catalog: a file whose name ends in .lrcat.", "OK");
            return;
        }
        // Unchecks the existing choices; the picked file is then added as a new checked choice.
        foreach (var radio in CatalogChoices.OfType<RadioButton>())
            radio.IsChecked = false;
        AddCatalogChoice(path, selected: true);
    }

    /// <summary>
    /// The file name is enough to identify a catalog; the folder says which of several it is.
    /// </summary>
    internal static string ShortFolder(string path)
    {
        var folder = System.IO.Path.GetDirectoryName(path) ?? path;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // For example, with home "/Users/ann" and folder "/Users/ann/Pictures" this gives
        // "~/Pictures"; a folder outside home is returned whole.
        return folder.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + folder[home.Length..] : folder;
    }

    async void OnFinish(object? sender, EventArgs e)
    {
        var problems = new List<string>();
        // The settings are written before the install steps, so they are kept even if those steps
        // fail.
        _agent.ExcludeVideos = !VideosSwitch.IsToggled;
        _agent.UploadsEnabled = UploadSwitch.IsToggled;
        _agent.CatalogPath = _catalog;

        if (PluginRow.IsVisible && PluginSwitch.IsToggled)
            try
            {
                // Runs the installer off the UI thread; a failure adds a line to the done view.
                await Task.Run(_plugin.Install);
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "Plug-in install during setup failed");
                problems.Add("The Lightroom plug-in couldn't be added; you can try again in Settings.");
            }

        var loginItem = new LoginItem();
        try
        {
            // Enables only when the executable path is known, and disables only when the item is
            // currently on; failures are only logged.
            if (LoginSwitch.IsToggled && Environment.ProcessPath is { } exe)
                loginItem.Enable(exe);
            else if (!LoginSwitch.IsToggled && loginItem.IsEnabled)
                loginItem.Disable();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Start-at-login during setup failed");
        }

        // Setup is marked done before the sync starts.
        Setup.MarkDone();

        // The first sync can run for hours; it outlives this page.
        _ = Task.Run(async () =>
        {
            // Errors are swallowed here; the sync is not tied to this page and keeps running after
            // it closes.
            try { await _agent.SyncNowAsync(); } catch { }
        });

        // The paragraphs are joined by blank lines: an upload-dependent message, a platform
        // message, then any problems.
        DoneLabel.Text = string.Join("\n\n", [
            UploadSwitch.IsToggled
                ? "Your first backup has started. It can take a while (hours for a big library), "
                  + "and it carries on by itself: you can close this window and keep working."
                : "Your edits, keywords and collections are being saved now.",
            OperatingSystem.IsWindows()
                ? "DaldeRix lives in the notification area, next to the clock. "
                  + "Click its icon to see how the backup is doing."
                : "DaldeRix lives in the menu bar, at the top right of your screen. "
                  + "Click its icon to see how the backup is doing.",
            .. problems,
        ]);
        Show(4);
    }

    void OnDone(object? sender, EventArgs e)
    {
        // Replaces the window's root with HomePage from the services; nothing happens if the
        // service or the window is missing.
        if (Handler?.MauiContext?.Services.GetService<HomePage>() is { } home && Window is { } window)
            window.Page = new NavigationPage(home);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cancelling ends a pairing wait; the filtered OperationCanceledException catch then ends
        // it without an error message.
        _cts?.Cancel();
    }
}
