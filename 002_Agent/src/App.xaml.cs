/*
 * Starts the background agent, applies any pending Lightroom plug-in update off the UI thread and
 * starts the update service, then creates a macOS menu bar item whose menu actions call back into
 * this class. When a window is needed, it opens on the setup page or the home page depending on
 * setup state. A "--background" launch hides the app shortly after the first window appears, but
 * only when the menu bar item exists and setup is done. Agent status changes are passed to the
 * menu bar item on the main thread.
 */
using com.dalderix.Agent.Core;
using com.dalderix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using UIKit;

namespace com.dalderix.Agent;

public partial class App : Application
{
    private readonly IServiceProvider _services;
    private readonly AgentService _agent;
    private readonly ILogger<App>? _log;
    private readonly ITrayIcon? _tray;
    /// <summary>
    /// Cleared on first use, so only the first window created after a background launch is hidden.
    /// </summary>
    private bool _startHidden;
    /// <summary>
    /// Stops a second diagnostics prompt from opening while one is already showing or a send is
    /// running.
    /// </summary>
    private bool _sendingDiagnostics;

    internal static bool Quitting { get; private set; }

    /// <summary>
    /// True only when the menu bar item was created; without it, a hidden window could not be
    /// reopened.
    /// </summary>
    internal static bool TrayAvailable { get; private set; }

    public App(IServiceProvider services, AgentService agent, PluginInstaller plugin, UpdateService updates, ILogger<App>? log = null)
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Dark;
        _services = services;
        _agent = agent;
        _log = log;
        _startHidden = Environment.GetCommandLineArgs().Contains("--background");

        agent.Start();
        // Runs on the thread pool so plug-in file work doesn't delay startup; failures are only
        // logged.
        Task.Run(() => UpdatePlugin(plugin));
        updates.Start();

        var actions = new TrayActions(ShowMainWindow, SyncNow, QuitAgent, SendDiagnostics);
        try
        {
            _tray = new MacStatusItem(actions);
        }
        catch (Exception e)
        {
            // The exception is swallowed so the app still starts without a tray.
            _log?.LogError(e, "Couldn't create the menu bar / tray icon; the window stays the only way in");
        }
        TrayAvailable = _tray is not null;

        var tray = _tray;
        if (tray is not null)
        {
            // StatusChanged may be raised off the main thread, so the tray update is marshalled
            // there.
            agent.StatusChanged += status => MainThread.BeginInvokeOnMainThread(() => tray.Update(status));
            // Sets the current status at once, so the icon is correct before the first change
            // event.
            tray.Update(agent.Status);
        }
    }

    private void UpdatePlugin(PluginInstaller plugin)
    {
        try
        {
            // Only installs when a bundled source exists and an update is pending; any other state
            // leaves the installed copy alone.
            if (!plugin.SourceAvailable || plugin.State() != PluginInstallState.UpdateAvailable)
                return;
            var retired = plugin.Install();
            _log?.LogInformation("Updated the Lightroom plug-in in {Path}{Retired}",
                plugin.InstalledPath, retired is null ? "" : "; the old LrSync copy was renamed " + retired);
        }
        catch (Exception e)
        {
            _log?.LogWarning(e, "Couldn't update the Lightroom plug-in in {Path}", plugin.InstalledPath);
        }
    }

    private Window NewMainWindow()
    {
        // The setup page is shown when setup is unfinished or when the "--setup-step" argument
        // forces it.
        Page first = !Setup.IsDone(_agent) || SetupPage.DevArg("--setup-step") is not null
            ? _services.GetRequiredService<SetupPage>()
            : _services.GetRequiredService<HomePage>();
        var navigation = new NavigationPage(first);
        // The push is not awaited and runs without animation, so Settings opens on top of the
        // first page.
        if (SetupPage.DevArg("--open") == "settings")
            _ = navigation.PushAsync(_services.GetRequiredService<SettingsPage>(), false);
        return new Window(navigation)
        {
            Title = "DaldeRix",
            Width = 640,
            Height = 620,
            MinimumWidth = 520,
            MinimumHeight = 460
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = NewMainWindow();
        if (_startHidden && TrayAvailable && Setup.IsDone(_agent))
        {
            _startHidden = false;
            // Hiding is delayed one second after the window is created.
            window.Created += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1), () => HideWindow(window));
        }
        return window;
    }

    private void HideWindow(Window window)
    {
        MacStatusItem.HideApp();
        _log?.LogInformation("Background start: window hidden");
    }

    private void ShowMainWindow()
    {
        var window = Windows.FirstOrDefault();
        _log?.LogInformation("Open window (from the menu): {Count} window(s) known", Windows.Count);
        // With no window left, a new one is opened; otherwise UIKit is asked to reactivate the
        // existing window's scene session.
        if (window is null)
        {
            OpenWindow(NewMainWindow());
        }
        else if (window.Handler?.PlatformView is UIWindow { WindowScene: { } scene })
        {
            UIApplication.SharedApplication.RequestSceneSessionActivation(scene.Session, null, null,
                error => _log?.LogWarning("Couldn't bring the window back: {Error}", error.LocalizedDescription));
        }
        // Runs in both cases, so the app comes to the front.
        MacStatusItem.ActivateApp();
    }

    private void SyncNow()
    {
        // Runs on the thread pool so the menu returns at once; errors are logged instead of left
        // unobserved.
        Task.Run(async () =>
        {
            try
            {
                await _agent.SyncNowAsync(false);
            }
            catch (Exception e)
            {
                _log?.LogWarning(e, "Sync now (from the menu) failed");
            }
        });
    }

    private void SendDiagnostics()
    {
        if (_sendingDiagnostics) return;
        ShowMainWindow();
        // Dispatched after ShowMainWindow, and the prompt is shown on the navigation stack's
        // current page.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var page = Windows.FirstOrDefault()?.Page;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            if (page is null) return;

            _sendingDiagnostics = true;
            try
            {
                var note = await page.DisplayPromptAsync("Send diagnostics?",
                    "This sends the last 7 days of DaldeRix's logs to DaldeRix support, to look into a problem. The logs list file names, folders and what was backed up when. No photos or previews are sent.\n\nWhat went wrong? (optional)",
                    "Send", "Cancel", "e.g. photos from last week aren't showing", DiagnosticsReceipt.MaxNoteLength, null, "");
                // Null means Cancel was pressed; an empty note still sends.
                if (note is null) return;

                var info = new Dictionary<string, string>
                {
                    ["agentVersion"] = $"{AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})"
                };
                DiagnosticsReceipt receipt = await Task.Run(() => _agent.SendDiagnosticsAsync(MauiProgram.LogFile, info, note));
                // The reference is the first eight characters of the Id, in upper case; an Id
                // string starting "3f2a9c1e" gives "3F2A9C1E".
                await page.DisplayAlertAsync("Diagnostics sent",
                    "Thank you. If you write to support, mention this reference: "
                    + receipt.Id.ToString().Substring(0, 8).ToUpperInvariant() + ".", "OK");
            }
            catch (Exception e)
            {
                _log?.LogWarning(e, "Sending diagnostics failed");
                await page.DisplayAlertAsync("Couldn't send diagnostics",
                    HomeText.Classify(e) == ProblemKind.Offline
                        ? "DaldeRix can't reach the internet right now. Try again later."
                        : "Something went wrong sending them. Try again later.",
                    "OK");
            }
            finally
            {
                // Also reached through the Cancel return, so the flag never stays set.
                _sendingDiagnostics = false;
            }
        });
    }

    private void QuitAgent()
    {
        // Set before the tray is disposed and the app is terminated.
        Quitting = true;
        (_tray as IDisposable)?.Dispose();
        MacStatusItem.Terminate();
    }
}
