/*
 * Immutable records carrying values about a source, its files, deletions, scan totals and object
 * uploads, with value equality and no behaviour of their own.
 */
using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

public sealed record SourceInfo(
    Guid Id,
    string LocalRoot,
    string Label,
    int FilesProtected,
    long BytesProtected,
    int FilesDeletedRetained,
    DateTimeOffset? LastFullScanAt,
    bool Paused,
    string? PauseReason,
    DateTimeOffset? OldestVerifiedAt,
    int VerifyErrors);

/// <summary>
/// Sha256 is a plain string, and the record does not check its format or length.
/// </summary>
public sealed record FileReport(
    string RelPath,
    long Size,
    DateTimeOffset MTime,
    string Sha256);

public sealed record FileReportResult(
    string RelPath,
    FileReportStatus Status);

/// <summary>
/// ConfirmMass is false whenever a caller leaves it out.
/// </summary>
public sealed record DeletionsRequest(
    IReadOnlyList<string> RelPaths,
    bool ConfirmMass = false);

public sealed record DeletionsResult(
    int Recorded,
    bool Paused,
    string? Reason);

public sealed record ScanCompleteRequest(int Files, long Bytes);

public sealed record StartObjectUploadRequest(string Sha256, long Length);
