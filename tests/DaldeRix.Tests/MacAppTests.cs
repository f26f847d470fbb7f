/*
 * Exercises the macOS helpers against a throwaway directory: plugin installer, login item, old
 * data folder move and app updater. A small loopback HTTP server serves the update feed and zip.
 * That test checks version comparison, unpacking with a symbolic link and the SHA-256 check. The
 * swap test hands the updater an exited process and polls until the new app has replaced the old
 * one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using com.dalderix.Agent.Core;

namespace DaldeRix.Tests;

public sealed class MacAppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("dalderix-mac-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a minimal plugin folder: an Info.lua whose VERSION table holds the three dotted
    /// parts, and a src/Main.lua holding the version string so a test can tell which copy sits
    /// where. The version needs at least three parts or v[2] throws.
    /// </summary>
    static string Plugin(string path, string version)
    {
        Directory.CreateDirectory(Path.Combine(path, "src"));
        var v = version.Split('.');
        File.WriteAllText(Path.Combine(path, "Info.lua"),
            $"return {{\n  LrSdkVersion = 6.0,\n  VERSION = {{ major={v[0]}, minor={v[1]}, revision={v[2]}, build=0, }},\n}}\n");
        File.WriteAllText(Path.Combine(path, "src", "Main.lua"), version);
        return path;
    }

    [Fact]
    public void Plugin_states_follow_the_version_and_install_renames_an_old_LrSync_copy()
    {
        var plugin = new PluginInstaller(Plugin(Path.Combine(_dir, "app", "com.dalderix.lrplugin"), "1.10.0")) { Home = _dir };
        Assert.True(plugin.SourceAvailable);
        Assert.False(new PluginInstaller(Path.Combine(_dir, "none")).SourceAvailable);
        // With nothing at InstalledPath the state is NotInstalled; an installed 2.0.0 against the
        // 1.10.0 source is UpToDate, so a newer installed copy is not offered as an update.
        Assert.Equal(PluginInstallState.NotInstalled, plugin.State());
        Plugin(plugin.InstalledPath, "2.0.0");
        Assert.Equal(PluginInstallState.UpToDate, plugin.State());
        Plugin(plugin.InstalledPath, "1.9.0");   // 9 < 10: compared as numbers
        Assert.Equal(PluginInstallState.UpdateAvailable, plugin.State());

        // A leftover copy under the old name in the modules directory is kept, renamed with
        // .disabled, and Install returns that new path; a second Install with nothing to rename
        // returns null.
        var old = Plugin(Path.Combine(plugin.ModulesDirectory, "LrSync.lrplugin"), "0.9.0");
        Assert.Equal(old + ".disabled", plugin.Install());
        Assert.False(Directory.Exists(old));
        Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(old + ".disabled", "src", "Main.lua")));
        Assert.Equal("1.10.0", File.ReadAllText(Path.Combine(plugin.InstalledPath, "src", "Main.lua")));
        Assert.Equal(PluginInstallState.UpToDate, plugin.State());
        Assert.Null(plugin.Install());
    }

    [Fact]
    public void Login_item_goes_on_and_off()
    {
        var login = new LoginItem { Home = _dir };
        var exe = Path.Combine(_dir, "DaldeRix");
        File.WriteAllText(exe, "");
        Assert.False(login.IsEnabled);
        // Enable writes a plist at PlistPath that names the executable and passes it the
        // --background argument.
        login.Enable(exe);
        Assert.True(login.IsEnabled);
        Assert.Contains($"<string>{exe}</string>", File.ReadAllText(login.PlistPath));
        Assert.Contains("<string>--background</string>", File.ReadAllText(login.PlistPath));
        login.Disable();
        Assert.False(login.IsEnabled);
    }

    [Fact]
    public void Data_folder_moves_once_and_never_throws()
    {
        // The first move succeeds. A second call, with the source recreated and the target already
        // there, returns false and leaves the source. A target path inside a file also returns
        // false rather than throwing.
        string from = Path.Combine(_dir, "LrSync"), to = Path.Combine(_dir, "DaldeRix");
        Directory.CreateDirectory(from);
        File.WriteAllText(Path.Combine(from, "agent-state.db"), "state");
        Assert.True(LegacyNames.MoveDataFolder(from, to));
        Assert.Equal("state", File.ReadAllText(Path.Combine(to, "agent-state.db")));
        Directory.CreateDirectory(from);
        Assert.False(LegacyNames.MoveDataFolder(from, to));
        Assert.True(Directory.Exists(from));
        Assert.False(LegacyNames.MoveDataFolder(from, Path.Combine(to, "agent-state.db", "DaldeRix")));
    }

    [Fact]
    public async Task Updater_finds_a_newer_version_downloads_it_and_refuses_a_wrong_hash()
    {
        // leaveOpen true keeps the memory stream usable after the archive is disposed; the hash is
        // taken only then, once the zip is fully written.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var entry = new StreamWriter(archive.CreateEntry("DaldeRix.app/Contents/Info.plist").Open()))
                entry.Write("1.3");
            var link = archive.CreateEntry("DaldeRix.app/Contents/Frameworks/Sparkle.framework/Versions/Current");
            link.ExternalAttributes = unchecked((int)0xA1ED0000);   // a symbolic link, as the Mac zips one
            using (var target = new StreamWriter(link.Open())) target.Write("B");
        }
        var sha = Convert.ToHexStringLower(SHA256.HashData(zip.ToArray()));
        var files = new Dictionary<string, byte[]>
        {
            ["/mac/latest.json"] = Encoding.UTF8.GetBytes($$"""{"version":"1.3","url":"DaldeRix.zip","sha256":"{{sha}}"}"""),
            ["/mac/DaldeRix.zip"] = zip.ToArray(),
        };
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint. Each connection is
        // answered once: the path comes from the request line, headers are skipped to the blank
        // line, and the reply is 200 with the file or 404 with an empty body, then the connection
        // closes.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await server.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var body = files.GetValueOrDefault(path) ?? [];
                var status = files.ContainsKey(path) ? "200 OK" : "404 Not Found";
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });
        try
        {
            using var http = new HttpClient();
            var updater = new MacAppUpdater(http, new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/mac/latest.json"));
            // CheckAsync returns the feed only for a running version older than the feed's, so
            // 1.2.9 gets 1.3 while 1.3.0 gets null.
            var feed = await updater.CheckAsync("1.2.9");
            Assert.Equal("1.3", feed?.Version);
            Assert.Null(await updater.CheckAsync("1.3.0"));

            // The returned path is the unpacked app, and the link entry comes back as a real
            // symbolic link to its content; deleting two levels up removes the download's working
            // folder.
            var app = await updater.DownloadAndVerifyAsync(feed!);
            Assert.Equal("1.3", File.ReadAllText(Path.Combine(app, "Contents", "Info.plist")));
            Assert.Equal("B", new FileInfo(Path.Combine(app, "Contents/Frameworks/Sparkle.framework/Versions/Current")).LinkTarget);
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(app))!, true);
            // A feed whose hash does not match the zip is refused with InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAndVerifyAsync(feed! with { Sha256 = new string('0', 64) }));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task Swap_replaces_the_app_once_the_process_is_gone()
    {
        string app = Path.Combine(_dir, "Applications", "DaldeRix.app"), update = Path.Combine(_dir, "update", "DaldeRix.app");
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(update);
        File.WriteAllText(Path.Combine(app, "version"), "1.2");
        File.WriteAllText(Path.Combine(update, "version"), "1.3");
        // A process that has already exited gives a real id that is no longer running.
        using var gone = Process.Start("/bin/true")!;
        gone.WaitForExit();

        new MacAppUpdater(new HttpClient(), new Uri("http://127.0.0.1/")).SwapAndRelaunch(update, app, gone.Id, relaunch: false);
        // Swapped needs the new version text in place and no second folder beside the app; the
        // loop polls up to 100 times at 100 ms, about ten seconds.
        bool Swapped() => Directory.GetDirectories(Path.GetDirectoryName(app)!).Length == 1 && File.Exists(Path.Combine(app, "version"))
            && File.ReadAllText(Path.Combine(app, "version")) == "1.3";
        for (var i = 0; i < 100 && !Swapped(); i++) await Task.Delay(100);
        Assert.True(Swapped());
    }
}
