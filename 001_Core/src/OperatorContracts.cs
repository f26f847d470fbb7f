namespace com.dalderix.Core;

public sealed record CreateAccountRequest(string Name);

public sealed record HoldUploadsRequest(bool Hold);

public sealed record ProvisionDeviceRequest(string DeviceName, string Platform);

/// <summary>The server's seed-import request, which takes several of these.</summary>
public sealed record SeedImportMapping(string LrRoot, string SeedPath);

public sealed record SeedImportRequest(
    Guid CatalogId,
    IReadOnlyList<SeedImportMapping> Mappings,
    bool DryRun = false);

/// <summary>What the seed import did: how many of the wanted versions found a
/// preview in the backup, how many of those were hardlinked (and cost no
/// bytes) versus copied, and how many wanted versions either matched nothing
/// at all or matched a file at the same path with different content.</summary>
public sealed record SeedImportReport(
    int Wanted,
    int Hardlinked,
    int Copied,
    int NotInBackup,
    int SamePathDifferent,
    int Failed,
    long Bytes,
    bool DryRun)
{
    /// <summary>
    /// Only hardlinked and copied versions count as imported. Not-in-backup, same-path-different
    /// and failed ones are left out.
    /// </summary>
    public int Imported => Hardlinked + Copied;

    /// <summary>
    /// Bytes is divided by 1048576 and printed with no decimals, so 5242880 bytes shows as "5 MB"
    /// and a small total can show as "0 MB".
    /// </summary>
    public override string ToString() =>
        $"{(DryRun ? "[dry run] " : "")}{Imported:N0} of {Wanted:N0} imported " +
        $"({Hardlinked:N0} hardlinked, {Copied:N0} copied, {Bytes / 1048576.0:N0} MB); " +
        $"{NotInBackup:N0} not in backup, {SamePathDifferent:N0} differ at the same path, {Failed:N0} failed";
}

public sealed record RegisterSourceRequest(string LocalRoot, string Label);
