using com.dalderix.Agent.Core;
using com.dalderix.Core;
using DaldeRix.Server;

namespace DaldeRix.Tests;

/// <summary>
/// The folder backup loop, its scanner and its watcher, run against the test service.
/// </summary>
public class FolderBackupTests
{
    /// <summary>
    /// Maps each relative path in the service's current tree for the folder to its stored bytes,
    /// looked up by SHA-256.
    /// </summary>
    static Dictionary<string, byte[]> Tree(TestService service, string root) => service.State.Read(() =>
        service.State.Sources.Values.Single(s => s.LocalRoot == root).Tree(DateTimeOffset.UtcNow, service.State)
            .ToDictionary(f => f.RelPath, f => service.State.Content[f.Version.Sha256]));

    static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task The_folder_loop_backs_up_every_file_then_changes_and_deletions_and_reports_a_missing_folder()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        // Roots are normalized so that they compare equal with the roots in the status entries.
        var folder = FolderBackupEngine.Norm(dir["Documents"]);
        Write(Path.Combine(folder, "a.txt"), "one");
        Write(Path.Combine(folder, "sub", "b.psd"), "layers");
        // Neither .DS_Store nor the .tmp file may reach the service.
        Write(Path.Combine(folder, ".DS_Store"), "finder");
        Write(Path.Combine(folder, "sub", "scratch.tmp"), "temp");
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        var gone = FolderBackupEngine.Norm(dir["Unplugged"]);
        agent.Agent.ExtraFolders = [folder, gone];

        agent.Agent.Start();
        await TestAgent.Until(() => agent.Agent.Status.Folders.Any(f => f.Root == folder && f.Protected == 2));

        Assert.Equal(["a.txt", "sub/b.psd"], Tree(service, folder).Keys.Order());
        var status = agent.Agent.Status.Folders.Single(f => f.Root == folder);
        // The excluded files are not counted as known.
        Assert.Equal((2, true, null), (status.Known, status.Watching, status.Error));
        Assert.Contains("isn't there", agent.Agent.Status.Folders.Single(f => f.Root == gone).Error);

        File.WriteAllText(Path.Combine(folder, "a.txt"), "two, longer");
        File.Delete(Path.Combine(folder, "sub", "b.psd"));
        // "two, longer" is 11 characters, which tells the new content apart from "one".
        await TestAgent.Until(() => Tree(service, folder) is { Count: 1 } t && t.GetValueOrDefault("a.txt")?.Length == 11);
        await TestAgent.Until(() => agent.Agent.Status.Folders.Single(f => f.Root == folder) is { Protected: 1, Known: 1 });
        // The missing folder's error persists across passes.
        Assert.Contains("isn't there", agent.Agent.Status.Folders.Single(f => f.Root == gone).Error);
    }

    [Fact]
    public async Task Changes_made_while_the_agent_was_off_are_backed_up_when_it_starts_again()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (before, root, _) = await BackedUp(service, dir, "a.jpg", "b.jpg");
        await before.DisposeAsync();
        File.Delete(Path.Combine(root, "a.jpg"));
        Write(Path.Combine(root, "c.jpg"), "new");

        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Agent.Start();
        // A deletion made while the agent was off is applied as well as the new file.
        await TestAgent.Until(() => Tree(service, root).Keys.Order().SequenceEqual(["b.jpg", "c.jpg"]));
    }

    [Fact]
    public async Task A_file_whose_upload_failed_is_sent_on_a_later_pass_without_another_change()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (agent, root, status) = await BackedUp(service, dir, "a.jpg");
        await using var _ = agent;
        var uploads = 0;
        // Only the first upload request fails; Interlocked because requests may overlap.
        service.Fail = r => r.RequestUri!.AbsolutePath.EndsWith("/objects/uploads") && Interlocked.Increment(ref uploads) == 1;
        Write(Path.Combine(root, "b.jpg"), "new");

        await TestAgent.Until(() => Tree(service, root).ContainsKey("b.jpg"));
        // More than one upload request shows that the file was sent again.
        Assert.True(uploads > 1);
        await TestAgent.Until(() => status() is { Protected: 2, Known: 2, Error: null });
    }

    /// <summary>An agent backing up one folder of <paramref name="files"/>, started, once every file is on the service.</summary>
    static async Task<(TestAgent Agent, string Root, Func<FolderStatus> Status)> BackedUp(TestService service, TempDir dir,
        params string[] files)
    {
        var root = FolderBackupEngine.Norm(dir["Photos"]);
        foreach (var file in files) Write(Path.Combine(root, file), "photo " + file);
        var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        agent.Agent.ExtraFolders = [root];
        agent.Agent.Start();
        FolderStatus Status() => agent.Agent.Status.Folders.Single(f => f.Root == root);
        await TestAgent.Until(() => agent.Agent.Status.Folders.Any(f => f.Root == root && f.Protected == files.Length));
        return (agent, root, Status);
    }

    [Fact]
    public async Task A_mass_deletion_over_several_passes_stays_paused_through_a_forced_pass_until_resumed()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        // 1001 files, so that deleting 1000 of them leaves one behind.
        var (agent, root, status) = await BackedUp(service, dir, Enumerable.Range(0, 1001).Select(i => $"{i}.jpg").ToArray());
        await using var _ = agent;

        // deleted in two slices with passes of the loop between them: counted whole once the folder is quiet
        for (var i = 0; i < 1000; i++)
        {
            File.Delete(Path.Combine(root, $"{i}.jpg"));
            // The half-second gap lets the loop run passes between the two slices of 500.
            if (i == 499) await Task.Delay(500);
        }
        await TestAgent.Until(() => status().Paused is not null);
        // While the folder is paused, nothing is deleted on the service.
        Assert.Equal(1001, Tree(service, root).Count);

        // a change of settings forces a pass over every folder; that is not the person's confirmation
        var other = FolderBackupEngine.Norm(dir["Documents"]);
        Write(Path.Combine(other, "a.txt"), "a");
        agent.Agent.ExtraFolders = [root, other];
        await TestAgent.Until(() => agent.Agent.Status.Folders.Any(f => f.Root == other && f.Protected == 1));
        Assert.NotNull(status().Paused);
        Assert.Equal(1001, Tree(service, root).Count);

        // Only this explicit confirmation applies the held deletions.
        await agent.Agent.ResumeFolderAsync(root, confirmChanges: true);
        Assert.Null(status().Paused);
        Assert.Equal(["1000.jpg"], Tree(service, root).Keys);
    }

    [Fact]
    public async Task Turning_videos_off_skips_backed_up_videos_rather_than_deleting_them()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (agent, root, status) = await BackedUp(service, dir, "a.jpg", "clip.mov");
        await using var _ = agent;
        // The last full scan time is recorded to wait for the rescan that the setting change
        // forces.
        var scanned = status().LastFullScan;

        agent.Agent.ExcludeVideos = true;

        await TestAgent.Until(() => status().LastFullScan > scanned);
        // Videos already on the service stay there.
        Assert.Equal(["a.jpg", "clip.mov"], Tree(service, root).Keys.Order());
    }

    [Fact]
    public void A_folder_taken_off_the_list_is_no_longer_watched()
    {
        using var dir = new TempDir();
        var root = Directory.CreateDirectory(dir["Photos"]).FullName;
        using var watcher = new FolderWatcher();
        // The second argument is the set of roots that were probed.
        watcher.Watch([root], new HashSet<string> { root });

        watcher.Watch([], new HashSet<string>());   // as the loop asks: only the folders still listed were probed

        Assert.False(watcher.IsWatching(root));
    }

    [Fact]
    public async Task A_folder_that_is_not_there_is_an_error_not_deletions()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        // The engine is driven directly here, without the loop.
        var engine = new FolderBackupEngine(agent.State, agent.Api, new FileUploader(agent.State, agent.Api));
        var root = FolderBackupEngine.Norm(dir["External"]);
        Write(Path.Combine(root, "a.jpg"), "a");
        await engine.ScanAsync(root);

        Directory.Delete(root, true);

        // A vanished root throws rather than being read as every file deleted.
        await Assert.ThrowsAsync<IOException>(() => engine.ScanAsync(root));
        // The service still holds the one file.
        Assert.Single(Tree(service, root));
        Assert.Equal((1, 0), agent.State.FolderCounts(root));
    }
}
