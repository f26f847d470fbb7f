using com.dalderix.Agent.Core;
using com.dalderix.Core;
using DaldeRix.Server;

namespace DaldeRix.Tests;

public class FolderBackupTests
{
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
        var folder = FolderBackupEngine.Norm(dir["Documents"]);
        Write(Path.Combine(folder, "a.txt"), "one");
        Write(Path.Combine(folder, "sub", "b.psd"), "layers");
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
        Assert.Equal((2, true, null), (status.Known, status.Watching, status.Error));
        Assert.Contains("isn't there", agent.Agent.Status.Folders.Single(f => f.Root == gone).Error);

        File.WriteAllText(Path.Combine(folder, "a.txt"), "two, longer");
        File.Delete(Path.Combine(folder, "sub", "b.psd"));
        await TestAgent.Until(() => Tree(service, folder) is { Count: 1 } t && t.GetValueOrDefault("a.txt")?.Length == 11);
        await TestAgent.Until(() => agent.Agent.Status.Folders.Single(f => f.Root == folder) is { Protected: 1, Known: 1 });
    }

    [Fact]
    public async Task A_mass_deletion_pauses_the_folder_and_resuming_with_a_comparison_backs_it_up()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        var engine = new FolderBackupEngine(agent.State, agent.Api, new FileUploader(agent.State, agent.Api),
            new FolderBackupOptions { MassChangeMinFiles = 3 });
        var root = FolderBackupEngine.Norm(dir["Photos"]);
        for (var i = 0; i < 4; i++) Write(Path.Combine(root, $"{i}.jpg"), $"photo {i}");
        Assert.Equal((4, 4), ((await engine.ScanAsync(root)).New, Tree(service, root).Count));

        for (var i = 0; i < 3; i++) File.Delete(Path.Combine(root, $"{i}.jpg"));
        var paused = await engine.ScanAsync(root);

        Assert.True(paused.Paused);
        Assert.Equal("3 of its 4 files are gone.", agent.State.GetFolderSource(root).PausedReason);
        Assert.Equal(4, Tree(service, root).Count);
        Assert.True((await engine.ScanAsync(root)).Paused);   // and stays so until the person says

        // what AgentService.ResumeFolderAsync(root, confirmChanges: true) does
        await engine.ResumeAsync(root);
        var resumed = await engine.ScanAsync(root, forceFull: true);

        Assert.Equal((false, 3), (resumed.Paused, resumed.Deleted));
        Assert.Null(agent.State.GetFolderSource(root).PausedReason);
        Assert.Equal(["3.jpg"], Tree(service, root).Keys);
    }

    [Fact]
    public async Task A_folder_that_is_not_there_is_an_error_not_deletions()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);
        var engine = new FolderBackupEngine(agent.State, agent.Api, new FileUploader(agent.State, agent.Api));
        var root = FolderBackupEngine.Norm(dir["External"]);
        Write(Path.Combine(root, "a.jpg"), "a");
        await engine.ScanAsync(root);

        Directory.Delete(root, true);

        await Assert.ThrowsAsync<IOException>(() => engine.ScanAsync(root));
        Assert.Single(Tree(service, root));
        Assert.Equal((1, 0), agent.State.FolderCounts(root));
    }
}
