using System.Text.Json;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Writes <c>gallery-picks.jsonl</c> next to the renditions — the UUIDs the client
/// selected while working through a gallery, with any pick / comment attached. The plug-in polls
/// the file (a hand-off over the shared folder, exactly like renditions) and promotes
/// anything it doesn't already know about to real catalog picks.
///
/// The JSON property names are part of the contract with the reader; a forward-compatible
/// reader ignores what it doesn't know.
/// </summary>
public static class GalleryPicksFile
{
    /// <summary>
    /// The name the plug-in polls for. Changing it breaks the hand-off.
    /// </summary>
    public const string FileName = "gallery-picks.jsonl";

    /// <summary>
    /// Writes the selections into <paramref name="renditionDir"/> — but only when that
    /// folder is actually the agent's own <c>DaldeRix-renditions</c> folder.
    /// </summary>
    public static bool Write(string renditionDir, IEnumerable<(GalleryPickChange Change, string SentAt)> picks)
    {
        // Null or empty means nothing is written and false is returned.
        if (string.IsNullOrEmpty(renditionDir))
            return false;

        // Trimming the trailing separator makes GetFileName return the last folder's name rather
        // than "".
        string dir = Path.GetFullPath(renditionDir).TrimEnd(Path.DirectorySeparatorChar);

        // Only ever write into the agent's own renditions folder: a folder called
        // DaldeRix-renditions is output the agent produced, never something a peer named.
        if (!string.Equals(Path.GetFileName(dir), "DaldeRix-renditions", PathUtil.Comparison))
            return false;

        // The folder is created only after the name check passes.
        Directory.CreateDirectory(dir);

        // One JSON object per line, serialized lazily while WriteAllLines runs.
        IEnumerable<string> lines = picks.Select(p => JsonSerializer.Serialize(new Line(
            Id: p.Change.Id,
            SentAt: p.SentAt,
            GalleryTitle: p.Change.GalleryTitle,
            List: p.Change.List,
            VisitorName: p.Change.VisitorName,
            Uuids: p.Change.Uuids.Select(u => u.ToUpperInvariant()).ToList(),
            // Each comment keeps its own UUID, uppercased to match the non-comment UUIDs.
            Comments: p.Change.Comments
                .Select(c => c with { Uuid = c.Uuid.ToUpperInvariant() })
                .ToList(),
            Label: p.Change.Label), PluginMessage.Json));

        string path = Path.Combine(dir, FileName);
        string tmp = path + ".tmp";
        // Writing a temporary file and then moving it over the real one keeps the reader from
        // seeing a half-written file. The file is replaced rather than appended, so empty picks
        // leave it empty.
        File.WriteAllLines(tmp, lines);
        File.Move(tmp, path, overwrite: true);
        return true;
    }

    /// <summary>
    /// These property names are what the reader parses. Renaming one breaks the contract.
    /// </summary>
    private sealed record Line(
        long Id,
        string SentAt,
        string GalleryTitle,
        string List,
        string VisitorName,
        IReadOnlyList<string> Uuids,
        IReadOnlyList<GalleryPickComment> Comments,
        string Label);
}
