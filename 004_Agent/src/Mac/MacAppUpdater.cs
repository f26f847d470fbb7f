namespace com.dalderix.Agent.Core;

/// <summary>Updates the Mac app from its feed: checks, downloads and verifies, then swaps the app bundle.</summary>
public sealed class MacAppUpdater(HttpClient http, Uri feedUrl)
{
    /// <summary>The feed, <c>latest.json</c>: the newest version, where to download it and its SHA-256.</summary>
    public sealed record Feed(string Version, string Url, string Sha256);

    public Task<Feed?> CheckAsync(string currentVersion) => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public static bool IsWritable(string folder) => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public Task<string> DownloadAndVerifyAsync(Feed feed) => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public void SwapAndRelaunch(string downloaded, string appPath, int processId, bool relaunch) =>
        throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
}
