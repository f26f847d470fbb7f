using System.Xml.Linq;

namespace com.dalderix.Agent.Core;

/// <summary>Starts the app at login, hidden (<c>--background</c>), through a per-user launch agent.</summary>
/// <remarks>
/// A launch agent rather than SMAppService, because only a launch agent can pass the argument that keeps
/// the window closed. launchd reads the file at the next login, so writing it is all that is needed.
/// </remarks>
public sealed class LoginItem
{
    /// <summary>
    /// This is both the plist's Label and its file name, so changing it orphans an existing plist.
    /// </summary>
    public const string Label = "com.dalderix.agent";

    /// <summary>The user's home folder; a test points it at a temporary one.</summary>
    public string Home { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// This is the per-user LaunchAgents folder under Home.
    /// </summary>
    public string PlistPath => Path.Combine(Home, "Library", "LaunchAgents", Label + ".plist");

    /// <summary>True when the launch agent is there and still names an app that exists: after the app has
    /// been moved or deleted it would start nothing, and Settings should then show it off.</summary>
    public bool IsEnabled
    {
        get
        {
            try
            {
                // The first string after the ProgramArguments key is the executable. Any missing
                // step, or a missing file, reads as off.
                return File.Exists(PlistPath)
                    && XDocument.Load(PlistPath).Descendants("key").FirstOrDefault(k => k.Value == "ProgramArguments")
                        ?.ElementsAfterSelf("array").FirstOrDefault()?.Element("string")?.Value is { } exe
                    && File.Exists(exe);
            }
            catch (Exception e) when (e is System.Xml.XmlException or IOException or UnauthorizedAccessException) { return false; }
        }
    }

    public void Enable(string executablePath)
    {
        // LaunchAgents may not exist yet for this user.
        Directory.CreateDirectory(Path.GetDirectoryName(PlistPath)!);
        // Each call rewrites the whole plist, replacing an earlier path.
        new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"),
                new XElement("dict",
                    new XElement("key", "Label"), new XElement("string", Label),
                    new XElement("key", "ProgramArguments"),
                    new XElement("array", new XElement("string", executablePath), new XElement("string", "--background")),
                    new XElement("key", "RunAtLoad"), new XElement("true"))))
            .Save(PlistPath);
    }

    /// <summary>
    /// Removing the file takes effect at the next login, and the running app keeps running.
    /// </summary>
    public void Disable() => File.Delete(PlistPath);
}
