namespace com.dalderix.Agent.Core;

public sealed record SyncReport(string CatalogPath, int Upserts, int Deletes, int Batches,
                                double? Cursor, TimeSpan Elapsed, bool FullScan)
{
    public required FileSyncReport Files { get; init; }
    public required CatalogBackupReport CatalogBackup { get; init; }
}
