using com.dalderix.Agent.Core;

namespace DaldeRix.Tests;

public class CatalogFinderTests
{
    [Fact]
    public void Finds_catalogs_named_in_preferences_then_in_the_default_folder()
    {
        using var tmp = new TempDir();
        string main = Touch(tmp["Work/Main.lrcat"]);
        string a = Touch(tmp["Lightroom/a.lrcat"]);
        string b = Touch(tmp["Lightroom/B.lrcat"]);
        // This is not a .lrcat file, so the folder scan must ignore it.
        Touch(tmp["Lightroom/notes.txt"]);
        // This copy sits under a Backups folder inside the scanned folder, so the folder scan
        // itself must drop backups, not only paths from the preferences.
        Touch(tmp["Lightroom/Backups/2024-01-01/Old.lrcat"]);
        string backup = Touch(tmp["Backups/Old.lrcat"]);
        // As written on disk: quoted, backslashes doubled, the recent list escaped once more.
        string prefs = $"libraryToLoad20 = \"{Esc(main)}\",\n" +
                       $"recentLibraries20 = \"{{ \\\"{Esc(Esc(a))}\\\", \\\"{Esc(Esc(tmp["Gone.lrcat"]))}\\\", \\\"{Esc(Esc(backup))}\\\" }}\",\n";

        var finder = new CatalogFinder { ReadPreferences = () => prefs, DefaultFolders = [tmp["Lightroom"]] };

        // a.lrcat comes from the preferences, so the folder adds only B; missing and backup copies are left out.
        Assert.Equal([main, a, b], finder.Find());
    }

    [Fact]
    public void Unreadable_preferences_and_a_missing_folder_are_not_a_failure()
    {
        using var tmp = new TempDir();
        string only = Touch(tmp["Lightroom/Only.lrcat"]);

        // A reader that throws stands for preferences that can't be read. Find must still fall
        // back to the folders, skipping the one that doesn't exist.
        var finder = new CatalogFinder
        {
            ReadPreferences = () => throw new IOException("denied"),
            DefaultFolders = [tmp["Nowhere"], tmp["Lightroom"]],
        };

        Assert.Equal([only], finder.Find());
    }

    // Paths as Windows and macOS hand them over; Exists answers for these, so no disk is needed.
    private static readonly HashSet<string> OnDisk =
    [
        @"C:\Lr\Main.lrcat", @"C:\Lr\Old.lrcat", @"C:\Users\nina\Lr.lrcat", @"\\nas\photos\Shared.lrcat",
        @"C:\Lr\Backups\Main.lrcat", @"C:\MyBackups\Kept.lrcat", "/Users/ann/Pictures/Lightroom/Mac.lrcat",
    ];

    [Theory]
    // the file on disk: quoted, backslashes doubled
    [InlineData(@"libraryToLoad20 = ""C:\\Lr\\Main.lrcat"",", @"C:\Lr\Main.lrcat")]
    [InlineData(@"libraryToLoad20 = ""C:\\Users\\nina\\Lr.lrcat"",", @"C:\Users\nina\Lr.lrcat")]
    [InlineData(@"libraryToLoad20 = ""\\\\nas\\photos\\Shared.lrcat"",", @"\\nas\photos\Shared.lrcat")]
    // a preferences document inside a value: escaped once more; duplicates come once
    [InlineData(@"libraryToLoad20 = ""C:\\Lr\\Main.lrcat"", recentLibraries20 = ""{\n\t\""C:\\\\Lr\\\\Old.lrcat\"",\n\t\""C:\\\\Lr\\\\Main.lrcat\"",\n}"",",
        @"C:\Lr\Main.lrcat|C:\Lr\Old.lrcat")]
    // `defaults read`, wrapped in quotes with its own quotes escaped
    [InlineData(@"""/Users/ann/Pictures/Lightroom/Mac.lrcat""", "/Users/ann/Pictures/Lightroom/Mac.lrcat")]
    [InlineData(@"""{\n    \""/Users/ann/Pictures/Lightroom/Mac.lrcat\"",\n}""", "/Users/ann/Pictures/Lightroom/Mac.lrcat")]
    // backups are copies; a folder merely named like one is not
    [InlineData(@"a = ""C:\\Lr\\Backups\\Main.lrcat"", b = ""C:\\MyBackups\\Kept.lrcat""", @"C:\MyBackups\Kept.lrcat")]
    // not on disk, not a catalog, or a path holding a quote
    [InlineData(@"a = ""C:\\Lr\\Gone.lrcat"", b = ""C:\\Lr\\Main.lrcat.txt"", c = ""C:\\Lr\\My \""x\"".lrcat""", "")]
    public void Preferences_text_yields_existing_catalogs(string prefs, string expected)
    {
        // Exists is replaced so that Windows and UNC paths can be checked on any OS.
        // DefaultFolders is empty, so only the preferences text counts.
        var finder = new CatalogFinder { ReadPreferences = () => prefs, DefaultFolders = [], Exists = OnDisk.Contains };

        // expected holds the paths joined by '|'; an empty string means no catalogs.
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), finder.Find());
    }

    /// <summary>
    /// Doubles every backslash, as the preferences file does. It is applied twice for the nested
    /// recent list, and a path without backslashes passes through unchanged.
    /// </summary>
    private static string Esc(string path) => path.Replace(@"\", @"\\");

    private static string Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }
}
