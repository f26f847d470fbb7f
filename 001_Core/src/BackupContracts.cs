namespace com.dalderix.Core;

/// <summary>Where an upload stands: the bytes the server holds so far, and, when the server hands the
/// transfer to object storage, the details of that direct transfer.</summary>
public sealed record UploadStatus(Guid UploadId, long Length, long Received, bool Complete, DirectUpload? Direct = null);

/// <summary>A direct (multipart) transfer: the size of each part and the parts already stored.</summary>
public sealed record DirectUpload(long PartSize, IReadOnlyList<DirectPart> Parts);
/// <summary>
/// One stored part of a direct transfer, named by part number and ETag; DirectCompleteRequest sends
/// a list of these back.
/// </summary>
public sealed record DirectPart(int PartNumber, string ETag);
public sealed record DirectPartRequest(int PartNumber);
public sealed record DirectPartUrl(int PartNumber, string Url);
public sealed record DirectCompleteRequest(IReadOnlyList<DirectPart> Parts);
public enum SyncStatus { Uploaded, Deduplicated, Skipped, Pending, Error }

public sealed record StartCatalogBackupResult(bool Unchanged, Guid? ExistingBackupId, UploadStatus? Upload);

public sealed record CatalogBackupInfo(Guid Id, DateTimeOffset CreatedAt, string Sha256, long Size, long CompressedSize);

public sealed record BackupStatus(int Originals, int OriginalsSafe, int FromSeed, int Uploaded, int WithPreview,
    CatalogBackupInfo? LatestCatalogBackup, int Deduplicated = 0)
{
    /// <summary>
    /// Not clamped: this is simply Originals minus OriginalsSafe, so 1,200 originals with 1,150
    /// safe gives 50 missing.
    /// </summary>
    public int OriginalsMissing => Originals - OriginalsSafe;

    /// <summary>
    /// Deduplicated is mentioned only when above zero. Without a catalog backup the text ends in
    /// "none".
    /// </summary>
    public override string ToString() =>
        $"{OriginalsSafe:N0} of {Originals:N0} originals safely backed up ({FromSeed:N0} from server backup, {Uploaded:N0} uploaded" +
        (Deduplicated > 0 ? $", {Deduplicated:N0} deduplicated" : "") +
        $"); {WithPreview:N0} previews; catalog backup: {(LatestCatalogBackup != null ? LatestCatalogBackup.CreatedAt.ToString("yyyy-MM-dd HH:mm") + " UTC" : "none")}";
}

public sealed record ManifestItem(string Uuid, string LrRoot, string RelPath, long Size, string Sha256);
public sealed record ManifestResult(string Uuid, ManifestStatus Status, string? Detail = null);

public sealed record StorageInfo(long UsedBytes, long? QuotaBytes);
public sealed record SetQuotaRequest(long? QuotaBytes);

public sealed record AccountInfo(Guid Id, string Name, DateTimeOffset CreatedAt, bool HoldUploads, long BytesStored, int Objects);
