namespace com.dalderix.Core;

public enum UploadStatus { Uploaded, Deduplicated, HeldAsPending }
public enum SyncStatus { Uploaded, Deduplicated, Skipped, Pending, Error }
public enum ManifestStatus { Registered, FileMissing, SizeMismatch }

public sealed record StartCatalogBackupResult(bool Unchanged, Guid? ExistingBackupId, UploadStatus Upload);

public sealed record CatalogBackupInfo(Guid Id, DateTimeOffset CreatedAt, string Sha256, long Size, long CompressedSize);

public sealed record BackupStatus(int Originals, int OriginalsSafe, int FromSeed, int Uploaded, int WithPreview,
    CatalogBackupInfo? LatestCatalogBackup, int Deduplicated = 0)
{
    public int OriginalsMissing => Originals - OriginalsSafe;

    public override string ToString() =>
        $"{OriginalsSafe:N0} of {Originals:N0} originals safely backed up ({FromSeed:N0} from server backup, {Uploaded:N0} uploaded" +
        (Deduplicated > 0 ? $", {Deduplicated:N0} deduplicated" : "") +
        $"); {WithPreview:N0} previews; catalog backup: {(LatestCatalogBackup != null ? LatestCatalogBackup.CreatedAt.ToString("yyyy-MM-dd HH:mm") + " UTC" : "none")}";
}

public sealed record ManifestItem(string Uuid, string LrRoot, string RelPath, long Size, string Sha256);
public sealed record ManifestResult(string Uuid, ManifestStatus Status, string? Detail = null);

public sealed record AccountInfo(Guid Id, string Name, DateTimeOffset CreatedAt, bool HoldUploads, long BytesStored, int Objects);
