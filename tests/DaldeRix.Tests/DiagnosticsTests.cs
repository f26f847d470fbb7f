/*
 * Checks diagnostics from log to receipt. A file logger writes and rotates the agent log, and the
 * agent zips that log with a facts file and a note. The test service stores the bundle and returns
 * a receipt whose id must match the one it holds.
 */
using System.IO.Compression;
using System.Text.Json;
using com.dalderix.Agent.Core;
using Microsoft.Extensions.Logging;

namespace DaldeRix.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task The_rotated_log_and_the_facts_reach_the_service_and_the_receipt_comes_back()
    {
        await using var service = await TestService.StartAsync();
        using var dir = new TempDir();
        var logFile = dir["Logs/DaldeRix-agent.log"];
        var now = DateTimeOffset.UtcNow;
        // Now is a fixed clock, so moving it four days before the warning makes the logger rotate
        // the first entry into the .1 file, and the Information level drops the debug line.
        using (var files = new FileLoggerProvider(logFile, LogLevel.Information) { Now = () => now })
        {
            var log = files.CreateLogger("Sync");
            log.LogInformation("first pass done");
            log.LogDebug("too fine to keep");
            now += TimeSpan.FromDays(4);
            log.LogWarning(new IOException("disk gone"), "second pass failed");
        }
        Assert.Contains("first pass done", File.ReadAllText(logFile + ".1"));
        Assert.DoesNotContain("first pass", File.ReadAllText(logFile));
        await using var agent = TestAgent.Create(service, dir["data"]);
        agent.Api.DeviceKey = await service.PairAsync(agent.State);

        var receipt = await agent.Agent.SendDiagnosticsAsync(logFile, new Dictionary<string, string?> { ["appVersion"] = "1.0.0" }, "It stopped");

        var (held, _, note, zip) = service.State.Diagnostics.Single();
        Assert.Equal((receipt.Id, "It stopped"), (held.Id, note));
        using var archive = new ZipArchive(new MemoryStream(zip));
        var agentLog = new StreamReader(archive.GetEntry("agent.log")!.Open()).ReadToEnd();
        // The first line now lives only in the rotated file, yet it must come before the warning,
        // so the bundle puts the .1 content ahead of the current log; (?s) lets the pattern cross
        // newlines.
        Assert.Matches(@"(?s)INFO  Sync: first pass done.*WARN  Sync: second pass failed\s+System.IO.IOException: disk gone", agentLog);
        Assert.DoesNotContain("too fine", agentLog);
        Assert.Null(archive.GetEntry("plugin.log"));
        var facts = JsonDocument.Parse(archive.GetEntry("info.json")!.Open()).RootElement;
        Assert.Equal(TrayText.Headline(agent.Agent.Status), facts.GetProperty("status").GetString());
        Assert.Equal("1.0.0", facts.GetProperty("appVersion").GetString());
    }
}
