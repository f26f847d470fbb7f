using System.Text.RegularExpressions;

namespace com.dalderix.Agent.Core;

/// <summary>Puts the Lightroom plug-in that ships inside the app into Lightroom's Modules folder.</summary>
/// <remarks>
/// Lightroom loads every <c>.lrplugin</c> in Modules when it starts, so a copy there needs no step in its
/// Plug-in Manager. The app checks the copy at each launch, which is how plug-in updates reach people.
/// </remarks>
public sealed partial class PluginInstaller(string bundledPluginDirectory)
{
    public const string FolderName = "com.dalderix.lrplugin";

    /// <summary>The user's home folder; a test points it at a temporary one.</summary>
    public string Home { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>False when this build was made without the plug-in.</summary>
    public bool SourceAvailable => File.Exists(Path.Combine(bundledPluginDirectory, "Info.lua"));

    public string ModulesDirectory => Path.Combine(Home, "Library", "Application Support", "Adobe", "Lightroom", "Modules");

    public string InstalledPath => Path.Combine(ModulesDirectory, FolderName);

    /// <summary>Compares the bundle's version with the installed copy's. A newer installed copy counts as up to
    /// date, so an older app never downgrades it; an installed copy without a readable version is replaced.</summary>
    public PluginInstallState State()
    {
        if (!Directory.Exists(InstalledPath)) return PluginInstallState.NotInstalled;
        var bundled = VersionOf(bundledPluginDirectory);
        return bundled is not null && (VersionOf(InstalledPath) is not { } installed || installed < bundled)
            ? PluginInstallState.UpdateAvailable
            : PluginInstallState.UpToDate;
    }

    /// <summary>Copies the bundle over any installed copy, and renames old LrSync copies out of the way: two
    /// plug-ins answering the same menu would confuse Lightroom and the person using it.</summary>
    /// <returns>The new path of each old LrSync copy renamed, or null when there was none.</returns>
    /// <exception cref="IOException">The copy failed; an installed copy is then left as it was.</exception>
    public string? Install()
    {
        if (!SourceAvailable) throw new DirectoryNotFoundException("This build doesn't include the plug-in: " + bundledPluginDirectory);
        Directory.CreateDirectory(ModulesDirectory);

        var retired = new List<string>();
        foreach (var old in Directory.GetDirectories(ModulesDirectory, "*.lrplugin"))
        {
            if (!Path.GetFileName(old).Contains("lrsync", StringComparison.OrdinalIgnoreCase)) continue;
            var to = old + ".disabled";
            for (var n = 2; Path.Exists(to); n++) to = $"{old}.disabled{n}";
            Directory.Move(old, to);
            retired.Add(to);
        }

        // Copied next to the installed copy first, so a failed copy never leaves Lightroom half a plug-in.
        var staging = InstalledPath + ".installing";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Copy(bundledPluginDirectory, staging);
        if (Directory.Exists(InstalledPath)) Directory.Delete(InstalledPath, true);
        Directory.Move(staging, InstalledPath);
        return retired.Count == 0 ? null : string.Join(", ", retired);
    }

    /// <summary>The <c>VERSION = { major=1, minor=2, revision=3, build=4 }</c> of a plug-in's Info.lua.</summary>
    static Version? VersionOf(string plugin)
    {
        var info = Path.Combine(plugin, "Info.lua");
        if (!File.Exists(info) || VersionTable().Match(File.ReadAllText(info)) is not { Success: true } table) return null;
        int Part(string name) => Regex.Match(table.Groups[1].Value, name + @"\s*=\s*(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;
        return new Version(Part("major"), Part("minor"), Part("revision"), Part("build"));
    }

    [GeneratedRegex(@"\bVERSION\s*=\s*\{([^}]*)\}")]
    private static partial Regex VersionTable();

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
