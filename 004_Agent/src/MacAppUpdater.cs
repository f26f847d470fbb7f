using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace com.dalderix.Agent.Core;

/// <summary>Updates the Mac app from its feed: checks, downloads and verifies, then swaps the app bundle.</summary>
public sealed class MacAppUpdater(HttpClient http, Uri feedUrl)
{
    /// <summary>The feed, <c>latest.json</c>: the newest version, where to download it and its SHA-256.</summary>
    /// <remarks><see cref="Url"/> may be relative to the feed, and points at a .zip holding the .app.</remarks>
    public sealed record Feed(string Version, string Url, string Sha256);

    /// <returns>The feed when it offers a newer version than <paramref name="currentVersion"/>, else null.</returns>
    public async Task<Feed?> CheckAsync(string currentVersion)
    {
        // Web options match property names case-insensitively, so "version" fills Version.
        var feed = await http.GetFromJsonAsync<Feed>(feedUrl, JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("The update feed is empty: " + feedUrl);
        return Parse(feed.Version) > Parse(currentVersion) ? feed : null;
    }

    /// <summary>True when this user can put files in <paramref name="folder"/>, so the app can replace itself there.</summary>
    public static bool IsWritable(string folder)
    {
        try
        {
            // A unique name avoids clashing with an existing file, and DeleteOnClose removes the
            // probe once it is closed.
            using (File.Create(Path.Combine(folder, ".dalderix-" + Guid.NewGuid().ToString("N")), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Downloads the update into a new temporary folder and unpacks it, refusing it when its hash
    /// isn't the feed's: what runs next replaces the app people trust with their photos.</summary>
    /// <returns>The path of the unpacked .app.</returns>
    /// <exception cref="InvalidDataException">Wrong hash, or no .app in the download.</exception>
    public async Task<string> DownloadAndVerifyAsync(Feed feed)
    {
        // A fresh folder for each download, so earlier attempts never mix in.
        var folder = Directory.CreateTempSubdirectory("dalderix-update-").FullName;
        var zip = Path.Combine(folder, "update.zip");
        // A relative Url resolves against the feed's URL, and an absolute one replaces it.
        await using (var body = await http.GetStreamAsync(new Uri(feedUrl, feed.Url)))
        await using (var file = File.Create(zip))
            await body.CopyToAsync(file);

        var sha = await FileUploader.HashFileAsync(zip, CancellationToken.None);
        // Hex is compared ignoring case, with whitespace around the feed's value trimmed.
        if (!sha.Equals(feed.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // On a mismatch the whole folder goes before anything is unpacked.
            Directory.Delete(folder, true);
            throw new InvalidDataException($"The download of version {feed.Version} doesn't match the feed's hash");
        }

        var unpacked = Path.Combine(folder, "app");
        using (var archive = ZipFile.OpenRead(zip))
        {
            archive.ExtractToDirectory(unpacked);
            // a Mac app's frameworks hold symbolic links, which the zip keeps as entries of that Unix mode whose
            // bytes are the target; unpacked as files, they break the app's signature
            foreach (var link in archive.Entries.Where(e => (e.ExternalAttributes >> 16 & 0xF000) == 0xA000))
            {
                var path = Path.Combine(unpacked, link.FullName);
                // The unpacked file's text is the link's target.
                var target = File.ReadAllText(path);
                File.Delete(path);
                File.CreateSymbolicLink(path, target);
            }
        }
        // Only the zip is removed. The unpacked app stays in the temporary folder for the swap.
        File.Delete(zip);
        // Takes the first .app directly inside the unpacked folder.
        return Directory.GetDirectories(unpacked, "*.app").FirstOrDefault()
            ?? throw new InvalidDataException($"The download of version {feed.Version} holds no app");
    }

    /// <summary>Hands the swap to a detached shell step, because a running app can't replace its own bundle.
    /// It waits for <paramref name="processId"/> to exit, moves the old bundle aside, moves the new one in
    /// (or the old one back if that fails), removes the old one and, when asked, opens the new one.</summary>
    /// <remarks>The caller quits right after this.</remarks>
    public void SwapAndRelaunch(string downloaded, string appPath, int processId, bool relaunch)
    {
        // $1 is the process id, $2 the new app, $3 the installed app and $4 the relaunch flag.
        // kill -0 only tests whether the process is alive, and $$ makes the aside name unique.
        const string script = """
            while kill -0 "$1" 2>/dev/null; do sleep 1; done
            old="$3.old-$$"
            mv "$3" "$old" || exit 1
            if mv "$2" "$3"; then rm -rf "$old"; else mv "$old" "$3"; fi
            if [ "$4" = 1 ]; then open "$3"; fi
            """;
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        // ArgumentList passes each value as its own argument without quoting. "dalderix-update"
        // becomes $0. Trimming '/' keeps the aside name a sibling: "/Applications/X.app/" gives
        // "/Applications/X.app.old-<pid>".
        foreach (var arg in new[] { "-c", script, "dalderix-update", processId.ToString(), downloaded, appPath.TrimEnd('/'), relaunch ? "1" : "0" })
            start.ArgumentList.Add(arg);
        // Not waited on, because the script waits for this process to exit.
        Process.Start(start)?.Dispose();
    }

    /// <summary>Versions as the feed and the app write them, "1.2" or "1.2.3"; missing parts count as 0.</summary>
    static Version Parse(string version)
    {
        // Version.Parse needs at least two parts, so "1" becomes "1.0". Absent build and revision
        // are -1 and are raised to 0, so "1.2" gives 1.2.0.0.
        var v = Version.Parse(version.Contains('.') ? version : version + ".0");
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
