using System.Reflection;
using com.dalderix.Agent.Core;
using com.dalderix.Catalog;
using com.dalderix.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace com.dalderix.Agent;

public static class MauiProgram
{
    /// <summary>
    /// Build default falls back to the live API. The user can change this any
    /// time in Settings.
    /// </summary>
    public static string BuildApiBaseUrl { get; } =
        typeof(MauiProgram).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ApiBaseUrl")?.Value
        ?? "https://dalderix.example/";

    /// <summary>
    /// The address saved in Settings, or the build default when none is saved.
    /// </summary>
    public static string ApiBaseUrl
    {
        get
        {
            var saved = Preferences.Default.Get("ApiBaseUrl", "");
            // An empty saved value counts as unset, so clearing the field restores the build
            // default.
            return string.IsNullOrEmpty(saved) ? BuildApiBaseUrl : saved;
        }
    }

    /// <summary>
    /// Where the agent keeps its state, catalog snapshots and the catalog
    /// backups still waiting to upload. Named for the product, not the old name.
    /// </summary>
    public static string DataDirectory { get; } =
        Path.Combine(DataParent, "DaldeRix");

    /// <summary>
    /// The agent's log: in the data folder on Windows, in ~/Library/Logs on the Mac.
    /// </summary>
    public static string LogFile =>
        Path.Combine(
            OperatingSystem.IsWindows()
                ? DataDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs"),
            "DaldeRix-agent.log");

    /// <summary>
    /// The local app-data folder on Windows, Application Support on the Mac.
    /// </summary>
    private static string DataParent =>
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");

    /// <summary>
    /// Copies the API address from the old app's settings into the current ones. Returns true only
    /// when a value was actually copied.
    /// </summary>
    private static bool MoveLegacyPreferences()
    {
        // Any saved address, even an empty one, wins over the legacy value, so this copies at most
        // once.
        if (Preferences.Default.ContainsKey("ApiBaseUrl", null)) return false;   // already on the new one

        using var legacy = new Foundation.NSUserDefaults("app.lrsync.agent", Foundation.NSUserDefaultsType.SuiteName);
        var api = legacy.StringForKey("ApiBaseUrl");
        // Nothing to carry over; the build default stays in effect.
        if (string.IsNullOrEmpty(api)) return false;

        Preferences.Default.Set("ApiBaseUrl", api);
        return true;
    }

    /// <summary>
    /// Where the Lightroom plugin bundle lives inside the app, for the
    /// installer to copy from.
    /// </summary>
    private static string BundledPluginDirectory =>
        Path.Combine(Foundation.NSBundle.MainBundle.ResourcePath, "com.dalderix.lrplugin");

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().ConfigureFonts(fonts =>
        {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
        });

        // On the Mac, draw buttons in the iPad style so their own colours and
        // sizes apply.
        ButtonHandler.Mapper.AppendToMapping("BrandButton", (h, _) =>
        {
            h.PlatformView.PreferredBehavioralStyle = UIKit.UIBehavioralStyle.Pad;
        });

        // Spell out the sliding style so every toggle draws the same.
        SwitchHandler.Mapper.AppendToMapping("MacToggle", (h, _) =>
        {
            h.PlatformView.PreferredStyle = UIKit.UISwitchStyle.Sliding;
        });

        // Both moves run before the file logger is created, which on Windows writes inside
        // DataDirectory, and before any service opens files there or reads ApiBaseUrl.
        var movedData = LegacyNames.MoveDataFolder(Path.Combine(DataParent, "LrSync"), DataDirectory);
        var movedPrefs = MoveLegacyPreferences();

        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // Made here rather than through the container, so the move can be
        // logged before the app is built.
        var files = new FileLoggerProvider(LogFile, LogLevel.Information);
        builder.Logging.AddProvider(files);
        // Logged only when something was carried over, so ordinary starts leave no entry.
        if (movedData || movedPrefs)
            files.CreateLogger("Rename").LogInformation(
                "Carried the agent over from LrSync: data folder {Data}, settings {Prefs}",
                movedData, movedPrefs);

        var services = builder.Services;
        services.AddSingleton(_ => new AgentStateStore(Path.Combine(DataDirectory, "agent-state.db")));
        services.AddSingleton(_ =>
        {
            // Read once, when the client is first resolved; a change made later in Settings
            // reaches this singleton only on the next start.
            var baseUrl = ApiBaseUrl;
            return new DaldeRixApiClient(new HttpClient
            {
                BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(100),
            })
            {
                OfferDirectUploads = true,
            };
        });
        services.AddSingleton<IDeviceKeyStore, SecureKeyStore>();
        services.AddSingleton<LightroomLockDetector>();
        services.AddSingleton(sp => new SyncEngine(
            sp.GetRequiredService<AgentStateStore>(),
            sp.GetRequiredService<DaldeRixApiClient>(),
            sp.GetRequiredService<IDeviceKeyStore>(),
            sp.GetRequiredService<LightroomLockDetector>(),
            new SyncEngineOptions
            {
                SnapshotDirectory = Path.Combine(DataDirectory, "snapshots"),
                PendingBackupDirectory = Path.Combine(DataDirectory, "pending-backups"),
            },
            sp.GetService<ILogger<SyncEngine>>()));
        services.AddSingleton<PluginBridge>(sp => new PluginBridge(sp.GetService<ILogger<PluginBridge>>()));
        services.AddSingleton<AgentService>(sp => new AgentService(
            sp.GetRequiredService<SyncEngine>(), sp.GetRequiredService<AgentStateStore>(),
            sp.GetRequiredService<PluginBridge>(), sp.GetRequiredService<LightroomLockDetector>(),
            sp.GetService<ILogger<AgentService>>()));
        services.AddSingleton(sp => new PluginInstaller(BundledPluginDirectory));
        services.AddSingleton(sp => new UpdateService(
            sp.GetRequiredService<AgentService>(), sp.GetService<ILogger<UpdateService>>()));
        // Pages are transient, so each navigation gets a fresh instance while the services behind
        // them stay shared.
        services.AddTransient<HomePage>();
        services.AddTransient<SetupPage>();
        services.AddTransient<SettingsPage>();
        services.AddTransient<RestorePage>();

        return builder.Build();
    }
}
