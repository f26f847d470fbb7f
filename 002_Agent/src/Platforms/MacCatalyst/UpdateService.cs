using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent;

public sealed class UpdateService(Core.AgentService agent, ILogger<UpdateService>? log = null)
{
    /// <summary>Shown next to the app: people send screenshots of it when reporting problems.</summary>
    public static string Version => AppInfo.Current.VersionString;

    /// <summary>
    /// Folder on the website that holds the Mac app's files and its <c>latest.json</c>.
    /// </summary>
    static Uri FeedBase => new(new Uri(Site.Url), "downloads/agent/");

    /// <summary>
    /// The sentence under the button in the window, saying what this app is and whether it updates itself.
    /// </summary>
    /// <remarks>
    /// A development build says so instead of failing, because the check cannot tell a version number
    /// apart from "not packaged" and people will need to know that running from the workspace never
    /// updates: that build is rebuilt rather than replaced.
    /// </remarks>
    public string Describe() => _note ??
        (IsDevelopmentBuild ? $"Version {Version} (development build: updates are off)" : $"Version {Version}. Updates install by themselves.");

    public void Start()
    {
        // Debug builds run straight from the workspace. There is nothing to replace, the "version" is
        // not one, and reaching the website just for 404 would be noise in the logs.
        if (IsDevelopmentBuild) return;
        _ = Task.Run(RunAsync);
    }

    async Task RunAsync()
    {
        // Not immediately: the person has just started the app and is watching it do the indexing it
        // was installed to do.
        await Task.Delay(FirstCheck);
        while (true)
        {
            try { await CheckAndInstallAsync(automatic: true); }
            // Never let a failed update check become an unobserved exception: on a tray app that is the
            // app quietly dying, which is exactly what updating was added to prevent.
            catch (Exception ex) { log?.LogWarning(ex, "Update check failed"); }
            // The interval runs from the end of each check, so checks don't land on fixed times.
            await Task.Delay(Interval);
        }
    }

    /// <summary>
    /// Check now, and say what happened.
    /// </summary>
    /// <returns>A sentence for the window; see <see cref="Describe"/>.</returns>
    public async Task<string> CheckNowAsync()
    {
        if (IsDevelopmentBuild) return Describe();
        try
        {
            // while another check runs, say so without keeping it: that check ends by itself
            if (await CheckAndInstallAsync(automatic: false) is not { } said) return $"Version {Version}. Checking…";
            // Kept so Describe reports the last outcome instead of the generic sentence.
            _note = said;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Update check failed");
            _note = $"Version {Version}. Couldn't check for updates; it tries again later.";
        }
        return _note;
    }

    /// <returns>A sentence for the window; null while another check is running.</returns>
    async Task<string?> CheckAndInstallAsync(bool automatic)
    {
        // Two timers and a button can ask at once, and two downloads over one sync folder are not worth
        // the tangle they would cause.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return null;

        try
        {
            // Never mid-upload: relaunching then would throw away an upload that is nearly done.
            if (automatic && agent.Status.Activity == Core.SyncActivity.Syncing) return Describe();

            // Long enough for downloading the whole app, not just the feed.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            var updater = new Core.MacAppUpdater(http, new Uri(FeedBase, "mac/latest.json"));

            var feed = await updater.CheckAsync(Version);
            // Null means nothing newer than this version.
            if (feed == null) return $"Version {Version}. You have the latest version.";

            var app = Foundation.NSBundle.MainBundle.BundlePath;
            // Swapping in place needs write access to the folder holding the .app.
            if (!Core.MacAppUpdater.IsWritable(Path.GetDirectoryName(app)!))
                return $"Version {feed.Version} is available. Download it from dalderix.com (this Mac doesn't let DaldeRix replace itself).";

            log?.LogInformation("Updating {From} → {To}", Version, feed.Version);
            var downloaded = await updater.DownloadAndVerifyAsync(feed);
            // Only automatic updates ask for a relaunch.
            updater.SwapAndRelaunch(downloaded, app, Environment.ProcessId, relaunch: automatic);

            // Out of the way while the new copy starts; see MacStatusItem.Terminate. Done here rather
            // than by asking nicely, which either waits forever or reports success that never happened.
            MainThread.BeginInvokeOnMainThread(MacStatusItem.Terminate);
            return $"Installing version {feed.Version}…";
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    string? _note;

    /// <summary>
    /// True when this is running from a development or build-output folder rather than an installed app.
    /// </summary>
    public static bool IsDevelopmentBuild =>
        AppContext.BaseDirectory.Replace('\\', '/').Contains("/bin/", StringComparison.OrdinalIgnoreCase);
    int _busy;

    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);
}
