/*
 * These tests back up a catalog and a folder from one paired agent. A second agent state, paired
 * to the same service, then restores everything below a new folder with FullRestore. A first run
 * checks the counts and the file contents. A second run, after one restored file was changed by
 * hand, must restore nothing and list that file as a conflict without overwriting it. Theory tests
 * check how TargetFor maps Mac, Windows and network paths below the chosen folder, and that it
 * refuses a relative folder.
 */
using com.dalderix.Agent.Core;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class RestoreTests
{
    [Fact]
    public async Task Folders_and_catalogs_come_back_below_a_new_folder_and_a_second_run_skips_them()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var (cat, _, _) = CatalogSyncTests.Catalog(dir);
        var folder = FolderBackupEngine.Norm(dir["Documents"]);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");
        // The first agent is disposed once its backup is done, before the restore starts.
        await using (var agent = await TestAgent.PairedAsync(service, dir["data"], cat.Path))
        {
            await agent.Agent.SyncNowAsync();
            await new FolderBackupEngine(agent.State, agent.Api, new FileUploader(agent.State, agent.Api)).ScanAsync(folder);
        }

        // another computer, connected to the same account, finds the backups as the restore page does
        using var state = new AgentStateStore(dir["other/agent-state.db"]);
        var api = service.Client(await service.PairAsync(state));
        var plan = new RestorePlan(await api.ListSourcesAsync(), await api.ListAccountCatalogsAsync());
        var below = dir["Restored"];
        var steps = new List<RestoreProgress>();

        // Every progress report is collected into steps.
        var first = await new FullRestore(api).RunAsync(plan, below, new Progress<RestoreProgress>(steps.Add), CancellationToken.None);

        var restoredCatalog = FullRestore.TargetFor(cat.Path, below);
        var restoredFolder = FullRestore.TargetFor(folder, below);
        Assert.Empty(first.Failed);
        Assert.Equal((2, 0), (first.Restored, first.AlreadyThere));
        Assert.Equal([restoredCatalog], first.CatalogsRestored);
        // The restored catalog must be byte for byte the original.
        Assert.Equal(File.ReadAllBytes(cat.Path), File.ReadAllBytes(restoredCatalog));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(restoredFolder, "sub", "b.txt")));
        Assert.Empty(first.Conflicts);

        // a different file in the way stays, and is listed
        File.WriteAllText(Path.Combine(restoredFolder, "a.txt"), "mine");
        // A Progress with no handler is enough when the reports are not checked.
        var second = await new FullRestore(api).RunAsync(plan, below, new Progress<RestoreProgress>(), CancellationToken.None);

        Assert.Equal((0, 2), (second.Restored, second.AlreadyThere));
        Assert.Equal([Path.Combine(restoredFolder, "a.txt")], second.Conflicts);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(restoredFolder, "a.txt")));
        // An existing catalog is not restored again, so it is not reported a second time.
        Assert.Empty(second.CatalogsRestored);
    }

    [Theory]
    [InlineData("/Users/ann/Pictures/Lightroom", "/Volumes/Restore", "/Volumes/Restore/Users/ann/Pictures/Lightroom")]
    [InlineData(@"D:\Photos\2024", "/Volumes/Restore", "/Volumes/Restore/D/Photos/2024")]
    [InlineData(@"\\nas\photos\2024", "/Volumes/Restore", "/Volumes/Restore/nas/photos/2024")]
    [InlineData("/Users/ann/Pictures", null, "/Users/ann/Pictures")]
    public void TargetFor_places_Mac_and_Windows_originals_below_a_folder(string original, string? below, string expected)
    {
        // A drive letter becomes a folder ("D"), the leading backslashes of a network path are
        // dropped, and a null folder leaves the original path unchanged.
        Assert.Equal(expected, FullRestore.TargetFor(original, below));
    }

    [Theory]
    [InlineData("Restore")]
    [InlineData("")]
    public void TargetFor_refuses_a_folder_that_is_not_a_whole_path(string below)
    {
        // Both a relative name and an empty string are rejected with the same message.
        var refused = Assert.Throws<ArgumentException>(() => FullRestore.TargetFor("/Users/ann/Pictures", below));
        Assert.Contains("isn't a whole folder path", refused.Message);
    }
}
