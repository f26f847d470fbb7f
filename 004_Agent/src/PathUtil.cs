namespace com.dalderix.Agent.Core;

/// <summary>
/// Path rules shared by the agent: how paths compare on this system, and how files are opened so that
/// Lightroom (or anything else) can keep writing them while the agent reads.
/// </summary>
public static class PathUtil
{
    /// <summary>Windows and macOS volumes ignore case by default; other systems do not.</summary>
    public static StringComparison Comparison { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    public static StringComparer Comparer { get; } =
        Comparison == StringComparison.OrdinalIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Opens for reading without keeping anyone else from writing, moving or deleting the file.</summary>
    public static FileStream OpenShared(string path, int bufferSize, FileOptions options) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, options);

    public static byte[] ReadAllBytesShared(string path)
    {
        using var fs = OpenShared(path, 64 * 1024, FileOptions.SequentialScan);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }
}
