namespace com.dalderix.Agent.Core;

using com.dalderix.Core;

/// <summary>What a restore has decided to fetch: the folders and the account catalogs.</summary>
public sealed record RestorePlan(
    IReadOnlyList<SourceInfo> Folders,
    IReadOnlyList<AccountCatalogInfo> Catalogs)
{
    /// <summary>Total bytes to fetch — for an up-front confirm that has to show a number before
    /// anything has been downloaded. Each catalog counts with its latest backup size, or 0 when
    /// that is unknown.</summary>
    public long Bytes => Folders.Sum(f => f.BytesProtected) + Catalogs.Sum(c => c.LatestBackupSize ?? 0);
}
