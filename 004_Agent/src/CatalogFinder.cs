using System.Diagnostics;
using System.Text.RegularExpressions;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Finds catalogs without asking the person: what Lightroom already wrote down plus
/// the folders it looks in by default. Only existing files ending in .lrcat are taken.
/// </summary>
public sealed partial class CatalogFinder
{
    /// <summary>
    /// The text the preferences file comes back as, however the platform stores it;
    /// the paths inside it arrive as quoted strings with their backslashes doubled.
    /// </summary>
    public Func<string?> ReadPreferences { get; init; } = DefaultPreferences;

    /// <summary>Where Lightroom keeps catalogs unless somebody chose otherwise.</summary>
    public IReadOnlyList<string> DefaultFolders { get; init; } = DefaultCatalogFolders();

    public Func<string, bool> Exists { get; init; } = File.Exists;

    /// <summary>What looks like a Lightroom catalog, asking only the filesystem.</summary>
    public IReadOnlyList<string> Find()
    {
        var found = new List<string>();
        string? prefs = null;

        try
        {
            prefs = ReadPreferences();
        }
        catch
        {
            // Preferences that cannot be read are not a failure.
        }

        if (prefs != null)
        {
            foreach (var path in PathsInPreferences(prefs))
            {
                Take(path, found);
            }
        }

        foreach (var folder in DefaultFolders)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // Sorted so the result is the same on every run; paths from the preferences always
                // come before these.
                foreach (var path in Directory.EnumerateFiles(folder, "*.lrcat", SearchOption.TopDirectoryOnly).Order())
                {
                    Take(path, found);
                }
            }
            catch (IOException)
            {
                // Ignored: one folder the account cannot read is not the end of the list.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return found;
    }

    /// <summary>
    /// Paths found in a preferences file as it is written on disk — quoted, with the
    /// backslashes doubled — or as `defaults read` prints it, that is undoubled.
    /// </summary>
    public static IEnumerable<string> PathsInPreferences(string text)
    {
        // Ignores case and is shared by all three rounds, so a path found again after unescaping
        // is yielded only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lightroom writes a preferences document inside a preferences value, so what
        // was once quoted and escaped is found again one level down. Never more than
        // two extra passes are wanted.
        for (var round = 0; round < 3 && text.Length > 0; round++)
        {
            foreach (Match m in QuotedLrcat().Matches(text))
            {
                if (m.Index > 0 && text[m.Index - 1] == '\\')
                {
                    continue; // a closing quote that ended up escaped is not a path
                }

                var p = Unescape(m.Groups[1].Value);
                if (p.Contains('"'))
                {
                    continue; // a path holding a quote is not taken
                }

                if (seen.Add(p))
                {
                    yield return p;
                }
            }

            text = Unescape(text);
        }
    }

    /// <summary>
    /// The doubled backslash is parked as U+0001 first so its second half cannot start an escape:
    /// the four characters \\\n become \ and n, not a newline.
    /// </summary>
    static string Unescape(string s) => s
        .Replace("\\\\", "\u0001")
        .Replace("\\\"", "\"")
        .Replace("\\n", "\n")
        .Replace("\\t", "\t")
        .Replace("\u0001", "\\");

    /// <summary>
    /// Lazy, so a match stops at the first .lrcat that is followed by a quote; the optional
    /// backslash lets a quote escaped one level down still end the match.
    /// </summary>
    [GeneratedRegex(@"""((?:[^""\\]|\\.)*?\.lrcat)\\?""", RegexOptions.IgnoreCase)]
    private static partial Regex QuotedLrcat();

    static IReadOnlyList<string> DefaultCatalogFolders() =>
    [
        // macOS and Windows both keep catalogs in Pictures\Lightroom by default.
        Path.Combine(
            OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures"),
            "Lightroom"),
    ];

    static string? DefaultPreferences()
    {
        if (OperatingSystem.IsWindows())
        {
            var file = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Adobe", "Lightroom", "Preferences", "Lightroom Classic CC 7 Preferences.agprefs");

            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            // On macOS the preferences are read through `defaults`.
            var parts = new[] { "libraryToLoad20", "recentLibraries20" }
                .Select(Defaults)
                .Where(v => v != null);

            var joined = string.Join("\n", parts);

            // No keys read means no preferences at all, so Find skips the parsing.
            return joined.Length == 0 ? null : joined;
        }

        return null;
    }

    static string? Defaults(string key)
    {
        var psi = new ProcessStartInfo("/usr/bin/defaults", ["read", "com.adobe.LightroomClassicCC7", key])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        using var p = Process.Start(psi);
        if (p == null)
        {
            return null;
        }

        var output = p.StandardOutput.ReadToEnd();
        // Any exception here goes through ReadPreferences to the catch in Find, which then drops
        // both keys, not just this one.
        p.WaitForExit(5000);

        // Wraps the output in quotes and escapes its own quotes, the same form the file uses on
        // disk, so PathsInPreferences reads both alike and the inner paths surface in the second
        // round.
        return p.ExitCode == 0 ? "\"" + output.Trim().Replace("\"", "\\\"") + "\"" : null;
    }

    void Take(string path, List<string> found)
    {
        // Applied to every source, preference paths included.
        if (!path.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Lightroom keeps automatic backups in a Backups folder next to the catalog;
        // those are copies, not catalogs of their own.
        if (path.Split('/', '\\').Any(p => p.Equals("Backups", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Exists is checked last, so the filesystem is asked only about paths that passed every
        // other test.
        if (found.Contains(path, StringComparer.OrdinalIgnoreCase) || !Exists(path))
        {
            return;
        }

        found.Add(path);
    }
}
