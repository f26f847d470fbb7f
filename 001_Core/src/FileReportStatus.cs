namespace com.dalderix.Core;

/// What <c>POST /api/upload-batch/report</c> decided about one file, and what
/// the plugin does next.
public enum FileReportStatus
{
    /// Already recorded with the same source path, mtime and size — nothing
    /// to send.
    Unchanged,

    /// Recorded here with nothing further to send.
    Recorded,

    /// Send a JPEG of this file to PUT /api/upload-batch/jpeg.
    Upload,

    /// Nothing for this one now. Drop it; the catalog-change hook comes back
    /// around when there is something to say.
    Wait,
}
