using com.dalderix.Agent.Core;

namespace com.dalderix.Agent;

/// <summary>
/// Whether this person has finished setup before.
/// </summary>
/// <remarks>
/// The first-run experience is setup ending with a finished indexing pass: the agent already has a
/// catalog. So finding a catalog counts, which means people who set up before the "don't show again"
/// preference existed are not interrupted after updating. The flag is then written so that we stop
/// looking for the file on every launch.
/// </remarks>
public static class Setup
{
    const string Key = "SetupDone";

    public static bool IsDone(AgentService agent)
    {
        if (Preferences.Default.Get(Key, false)) return true;
        // With neither the flag nor a catalog, setup counts as unfinished and nothing is written.
        if (agent.CatalogPath == null) return false;
        // A catalog on disk means setup finished earlier, so the flag is stored and later calls
        // return at the first check.
        MarkDone();
        return true;
    }

    public static void MarkDone() => Preferences.Default.Set(Key, true);
}

public static class Site
{
    /// <summary>
    /// Where dalderix.com lives.
    /// </summary>
    /// <remarks>
    /// One place for it, because there are several places that need to know: the web address people
    /// are sent to, the address the agent signs in against, and where it looks for updates. A base on
    /// your own machine is no place to send people, so in that case the public site is used instead.
    /// </remarks>
    public static string Url => MauiProgram.ApiBaseUrl.Contains("localhost") ? "https://dalderix.com/" : MauiProgram.ApiBaseUrl;
}
