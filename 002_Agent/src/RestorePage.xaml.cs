/*
 * Connects this computer to an account through a code-approval flow, lists what the account holds,
 * and restores the items the user ticks. OnAppearing and OnConnect refresh the connection text
 * through ShowConnectionAsync, which also enables the Find button only when a device key is
 * stored. OnFind builds a RestorePlan and adds one checkbox row per folder and catalog, recorded
 * in _picked by item object. OnStart filters that plan by the ticked boxes, checks the target
 * folder and runs FullRestore on a worker thread, with progress shown on the page. Pairing,
 * restore and the Stop button share one CancellationTokenSource field.
 */
using System.Collections.Generic;
using com.dalderix.Agent.Core;
using com.dalderix.Core;
using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent;

public partial class RestorePage : ContentPage
{
    private readonly DaldeRixApiClient _api;
    private readonly IDeviceKeyStore _keys;
    private readonly AgentStateStore _state;
    private readonly SyncEngine _engine;
    private readonly ILogger<FullRestore>? _log;
    /// <summary>
    /// Maps each selectable plan item, either a folder or a catalog object, to its checkbox. Only
    /// enabled rows are added, so a catalog with no backup can never be chosen. OnStart looks up
    /// the same instances held in _plan.
    /// </summary>
    private readonly Dictionary<object, CheckBox> _picked = [];
    /// <summary>
    /// Shared by pairing and restore so that OnStop cancels whichever of them is running. OnConnect
    /// cancels any previous source before it replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stays null until OnFind succeeds, and OnStart does nothing while it is null.
    /// </summary>
    private RestorePlan? _plan;

    public RestorePage(
        DaldeRixApiClient api,
        IDeviceKeyStore keys,
        AgentStateStore state,
        SyncEngine engine,
        ILogger<FullRestore>? log = null)
    {
        InitializeComponent();
        _api = api;
        _keys = keys;
        _state = state;
        _engine = engine;
        _log = log;
    }

    /// <summary>
    /// Re-reads the key store each time the page is shown, so the labels match the current pairing
    /// state.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ShowConnectionAsync();
    }

    private async Task ShowConnectionAsync()
    {
        // The page counts as connected only when the key store returns a non-empty key.
        var connected = !string.IsNullOrEmpty(await _keys.GetAsync());
        ConnectionLabel.Text = connected
            ? $"Connected to your account as “{_engine.Options.DeviceName}”."
            : "Not connected to a DaldeRix account yet.";
        ConnectButton.Text = connected
            ? "Connect to a different account"
            : "Connect this computer to my account";
        FindButton.IsEnabled = connected;
    }

    private async void OnConnect(object? sender, EventArgs e)
    {
        var alreadyConnected = !string.IsNullOrEmpty(await _keys.GetAsync());
        // Asks for confirmation only when a key already exists. A first connection goes straight
        // to pairing.
        if (alreadyConnected &&
            !await DisplayAlertAsync("Connect to a different account?",
                "This computer will back up to, and restore from, the account whose code you approve.",
                "Continue", "Cancel"))
        {
            return;
        }
        // Stops a wait left over from an earlier click, so only the newest code is watched.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var pairer = new DevicePairer(_api, _keys, _state);
        try
        {
            ConnectButton.IsEnabled = false;
            var info = _engine.Options;
            var code = await pairer.StartAsync(info.DeviceName, info.Platform, info.AgentVersion,
                _cts.Token);
            CodePanel.IsVisible = true;
            UrlLabel.Text = code.ConnectUrl;
            CodeLabel.Text = code.Code;
            CodeHintLabel.Text = $"The code works until {code.ExpiresAt.ToLocalTime():t}. This page notices by itself when you've typed it.";
            // Returns false when the code is not approved in time. The code panel is hidden in
            // both cases.
            var approved = await pairer.WaitAsync(code, _cts.Token);
            CodePanel.IsVisible = false;
            if (!approved)
            {
                await DisplayAlertAsync("Code expired", "Choose “Connect” again for a new code.", "OK");
            }
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException exception)
        {
            await DisplayAlertAsync("Can't reach DaldeRix", exception.Message, "OK");
        }
        finally
        {
            // Runs on every outcome, including silent cancellation, so a successful approval shows
            // up as "connected" and unlocks Find.
            ConnectButton.IsEnabled = true;
            await ShowConnectionAsync();
        }
    }

    /// <summary>
    /// Disabled rows are shown unchecked and left out of _picked, so they only give information.
    /// </summary>
    private void AddRow(object item, string text, bool enabled = true)
    {
        var check = new CheckBox { IsChecked = enabled, IsEnabled = enabled };
        if (enabled)
        {
            _picked[item] = check;
        }
        PlanStack.Children.Add(new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { check, new Label { Text = text, VerticalOptions = LayoutOptions.Center } },
        });
    }

    private async void OnFind(object? sender, EventArgs e)
    {
        FindButton.IsEnabled = false;
        try
        {
            var folders = await _api.ListSourcesAsync();
            var catalogs = await _api.ListAccountCatalogsAsync();
            // Holds every folder and catalog. The user's choice is applied later, in OnStart.
            _plan = new RestorePlan(folders, catalogs);
            // Clears both before rebuilding, so a repeated Find leaves no stale checkboxes tied to
            // old objects.
            _picked.Clear();
            PlanStack.Children.Clear();
            foreach (var folder in folders)
            {
                AddRow(folder, $"{folder.LocalRoot}: {folder.FilesProtected:N0} files, {Gb(folder.BytesProtected)}");
            }
            foreach (var catalog in catalogs)
            {
                // A catalog is selectable only when LatestBackupSize has a value. The last
                // argument sets the row's enabled flag.
                AddRow(catalog, catalog.LatestBackupSize is { } size
                    ? $"{catalog.DisplayName} ({catalog.CatalogPath}), from {catalog.DeviceName}: {Gb(size)}"
                    : $"{catalog.DisplayName} ({catalog.CatalogPath}): no backup yet", catalog.LatestBackupSize is not null);
            }
            if (_picked.Count == 0)
            {
                PlanStack.Children.Add(new Label { Text = "There is nothing to restore in this account yet." });
            }
            // The target panel appears only when at least one selectable row exists.
            TargetPanel.IsVisible = _picked.Count > 0;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            await DisplayAlertAsync("Can't reach DaldeRix", exception.Message, "OK");
        }
        finally
        {
            FindButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// For example, 1,610,612,736 bytes is at least 2^30 and shows as "1.5 GB". 5,242,880 bytes is
    /// below that and shows as "5 MB".
    /// </summary>
    private static string Gb(long bytes) => bytes >= 1L << 30
        ? $"{bytes / (double)(1L << 30):N1} GB"
        : $"{bytes / (double)(1L << 20):N0} MB";

    private async void OnStart(object? sender, EventArgs e)
    {
        if (_plan == null)
        {
            return;
        }
        // Keeps only the items whose checkbox is ticked. Items missing from _picked are dropped.
        var chosen = new RestorePlan(
            _plan.Folders.Where(f => _picked.TryGetValue(f, out var c) && c.IsChecked).ToList(),
            _plan.Catalogs.Where(c => _picked.TryGetValue(c, out var k) && k.IsChecked).ToList());
        // A null value means restore into the original locations. Otherwise the trimmed text names
        // the base folder.
        string? below = BelowRadio.IsChecked ? BelowEntry.Text?.Trim() : null;
        if (BelowRadio.IsChecked && string.IsNullOrEmpty(below))
        {
            await DisplayAlertAsync("Which folder?", "Type the folder to restore into.", "OK");
            return;
        }
        try
        {
            // TargetFor is called here only to check each target. Its result is discarded, and an
            // ArgumentException aborts before anything downloads. Catalogs without a path are
            // skipped.
            foreach (var folder in chosen.Folders)
            {
                FullRestore.TargetFor(folder.LocalRoot, below);
            }
            foreach (var catalog in chosen.Catalogs.Where(c => c.CatalogPath != null))
            {
                FullRestore.TargetFor(catalog.CatalogPath!, below);
            }
        }
        catch (ArgumentException exception)
        {
            await DisplayAlertAsync("Choose a folder", exception.Message, "OK");
            return;
        }
        if (!await DisplayAlertAsync("Start restore?",
                $"About {Gb(chosen.Bytes)} to download" +
                (below == null ? " into the original locations." : $" below {below}."),
                "Start", "Cancel"))
        {
            return;
        }
        // Gives this run a fresh token source that OnStop can cancel.
        _cts = new CancellationTokenSource();
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        FindButton.IsEnabled = false;
        Progress.IsVisible = true;
        ResultLabel.Text = "";
        // Progress<T> captures the UI context here, so this callback can update controls. A zero
        // BytesTotal yields a ratio of 0 instead of a division by zero.
        var progress = new Progress<RestoreProgress>(p =>
        {
            Progress.Progress = p.BytesTotal > 0 ? p.BytesDone / (double)p.BytesTotal : 0;
            ProgressLabel.Text = $"{p.Phase}: {p.FilesDone:N0} of {p.FilesTotal:N0} files, " +
                $"{Gb(p.BytesDone)} of {Gb(p.BytesTotal)}" +
                (p.AlreadyThere > 0 ? $"; {p.AlreadyThere:N0} already there" : "") +
                (p.Conflicts > 0 ? $"; {p.Conflicts:N0} left alone (different file there)" : "") +
                (p.Failed > 0 ? $"; {p.Failed:N0} failed" : "") +
                (p.Current == null ? "" : $"\n{p.Current}");
        });
        try
        {
            var token = _cts.Token;
            // Task.Run keeps the restore off the UI thread. The token is passed both to Task.Run
            // and to RunAsync.
            var report = await Task.Run(() => new FullRestore(_api, _log)
                .RunAsync(chosen, below, progress, token), token);
            // The label shows at most 20 conflicts and 20 failures. The loops below log the
            // complete lists.
            ResultLabel.Text = $"Done: {report.Restored:N0} files restored, {report.AlreadyThere:N0} were already there." +
                (report.CatalogsRestored.Count > 0
                    ? $"\nCatalogs: {string.Join(", ", report.CatalogsRestored)}" +
                      "\nOpen the catalog in Lightroom, then choose it on the main page to keep backing up."
                    : "") +
                (report.Conflicts.Count > 0
                    ? $"\n{report.Conflicts.Count:N0} files were left alone because a different file is already there (listed in the agent log):\n" +
                      string.Join("\n", report.Conflicts.Take(20))
                    : "") +
                (report.Failed.Count > 0
                    ? $"\n{report.Failed.Count:N0} files failed (run the restore again to retry):\n" +
                      string.Join("\n", report.Failed.Take(20))
                    : "");
            // Logs every conflict and failure. This is skipped when no logger was supplied.
            foreach (var line in report.Conflicts)
            {
                _log?.LogWarning("Restore left alone: {Path}", line);
            }
            foreach (var line in report.Failed)
            {
                _log?.LogWarning("Restore failed: {File}", line);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when Stop cancels the token, either before or during the run.
            ResultLabel.Text = "Stopped. Start again to continue where it stopped.";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UnauthorizedAccessException)
        {
            ResultLabel.Text = $"Stopped by an error: {exception.Message}\nStart again to continue.";
        }
        finally
        {
            // Restores the idle button states whether the run finished, was stopped or failed.
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
            FindButton.IsEnabled = true;
        }
    }

    private void OnStop(object? sender, EventArgs e)
    {
        // Cancels the pairing wait or restore that currently owns the source. It does nothing when
        // none was created.
        _cts?.Cancel();
    }
}
