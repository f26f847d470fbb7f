namespace com.dalderix.Core;

/// <summary>A successful diagnostics upload: receipt id and server timestamp.</summary>
public sealed record DiagnosticsReceipt(Guid Id, DateTimeOffset ReceivedAt)
{
    /// <summary>Upload cap in bytes.</summary>
    public const long MaxBytes = 25 * 1024 * 1024;

    /// <summary>Longest note the form accepts.</summary>
    public const int MaxNoteLength = 1000;
}
