namespace com.dalderix.Agent.Uploads;

/// <summary>The zip that "Send Diagnostics…" sends: recent logs and a set of facts.</summary>
public static class DiagnosticsBundle
{
    /// <summary>A file in the zip, made of the first of its paths that exist, in order.</summary>
    public sealed record Entry(string Name, IReadOnlyList<string> Paths);

    public static Stream Create(IReadOnlyList<Entry> entries, IReadOnlyDictionary<string, string?> info, DateTimeOffset now) =>
        throw new NotImplementedException("Send diagnostics and the log file");

    public static string PluginLogPath() => throw new NotImplementedException("Send diagnostics and the log file");
}
