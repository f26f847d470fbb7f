using System.IO.Compression;
using System.Text.Json;
using com.dalderix.Agent.Core;

namespace com.dalderix.Agent.Uploads;

/// <summary>The zip that "Send Diagnostics…" sends: the recent logs and a set of facts.</summary>
public static class DiagnosticsBundle
{
    /// <summary>A file in the zip: the files of <paramref name="Paths"/> that exist, one after the other
    /// (oldest first), under <paramref name="Name"/>.</summary>
    public sealed record Entry(string Name, IReadOnlyList<string> Paths);

    /// <summary>The zip, ready to read from its start; an entry none of whose files exist is left out.</summary>
    public static Stream Create(IReadOnlyList<Entry> entries, IReadOnlyDictionary<string, string?> info, DateTimeOffset now)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing it
        // writes the zip's directory, so the position is reset only after this block.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in entries)
            {
                // Missing files are skipped. If none exist, the entry is not created at all.
                var existing = entry.Paths.Where(File.Exists).ToList();
                if (existing.Count == 0) continue;
                // All the entry's files are concatenated into this one zip entry, in the order
                // given.
                using var to = archive.CreateEntry(entry.Name, CompressionLevel.Optimal).Open();
                foreach (var path in existing)
                {
                    // the log is still being written: read it without getting in the writer's way
                    using var from = PathUtil.OpenShared(path, 64 * 1024, FileOptions.SequentialScan);
                    from.CopyTo(to);
                }
            }
            using var facts = archive.CreateEntry("info.json").Open();
            // The caller's dictionary is copied, not changed. A "createdAt" key in it is replaced
            // by the round-trip timestamp.
            JsonSerializer.Serialize(facts, new Dictionary<string, string?>(info) { ["createdAt"] = now.ToString("O") },
                new JsonSerializerOptions { WriteIndented = true });
        }
        zip.Position = 0;
        return zip;
    }

    /// <summary>Where Lightroom writes the plug-in's log: LrClassicLogs in the Documents folder.</summary>
    public static string PluginLogPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Documents", "LrClassicLogs", "DaldeRix.log");
}
