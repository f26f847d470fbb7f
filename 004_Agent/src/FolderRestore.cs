using System.Security.Cryptography;
using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

public sealed record RestoreReport(int Files, long Bytes, string Target);

/// <summary>
/// Minimal restore: a source-local path as of a point in time → a folder, with each file's SHA verified.
/// </summary>
public static class FolderRestore
{
    /// <summary>Restore a source-local folder (default root) as of a point in time into the target directory.</summary>
    public static async Task<RestoreReport> RestoreAsync(DaldeRixApiClient api, Guid sourceId, string? prefix,
        DateTimeOffset? at, string targetDir, CancellationToken ct = default)
    {
        targetDir = Path.GetFullPath(targetDir);
        // An empty target keeps every destination new, which the non-overwriting move relies on.
        if (Directory.Exists(targetDir) && Directory.EnumerateFileSystemEntries(targetDir).Any())
            throw new IOException("Restore target must be new or empty: " + targetDir);
        Directory.CreateDirectory(targetDir);

        var files = await api.TreeAsync(sourceId, prefix, at, ct);
        long bytes = 0;
        foreach (var f in files)
        {
            await DownloadVerifiedAsync(api, sourceId, f, SafeDestination(targetDir, f.RelPath), at, ct);
            // This sums the size recorded in the tree, not the bytes actually copied.
            bytes += f.Size;
        }
        return new RestoreReport(files.Count, bytes, targetDir);
    }

    /// <summary>Resolve a relative backup path inside the target directory, refusing anything that escapes it
    /// (traversal, absolute paths) — backup paths are untrusted input.</summary>
    public static string SafeDestination(string targetDir, string relPath)
    {
        var dest = Path.GetFullPath(Path.Combine(targetDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "restore2" passing as inside "restore". A
        // path that resolves to the target itself is refused too.
        if (!dest.StartsWith(targetDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, PathUtil.Comparison))
            throw new IOException($"Unsafe path in backup: {relPath}");
        return dest;
    }

    public static async Task DownloadVerifiedAsync(DaldeRixApiClient api, Guid sourceId, FileAtTime f,
        string dest, DateTimeOffset? at, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var tmp = dest + ".lrsync-restore";
        if (File.Exists(tmp)) File.Delete(tmp);   // partial from an earlier run
        try
        {
            await using (var src = await api.DownloadFileAsync(sourceId, f.RelPath, at, ct))
            await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                await src.CopyToAsync(dst, ct);
            string sha;
            await using (var read = PathUtil.OpenShared(tmp, 65536, FileOptions.None))
                sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct));
            // The hash is taken from the temp file as written, so dest only appears once verified.
            // f.Sha256 must be lowercase hex to match.
            if (sha != f.Sha256)
                throw new InvalidDataException($"Restored {f.RelPath} doesn't match its backup hash");
            // No overwrite: a second tree entry with the same path fails instead of replacing the
            // first.
            File.Move(tmp, dest, overwrite: false);
            if (f.MTime is { } mt) File.SetLastWriteTimeUtc(dest, mt.UtcDateTime);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
