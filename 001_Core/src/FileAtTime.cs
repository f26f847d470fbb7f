namespace com.dalderix.Core;

/// <summary>
/// MTime may be null; RecordedAt never is, so only RecordedAt can always order entries.
/// </summary>
public sealed record FileAtTime(
    string RelPath,
    string Sha256,
    long Size,
    DateTimeOffset? MTime,
    DateTimeOffset RecordedAt);

/// <summary>Schema-version and migration report for an instance database.</summary>
public sealed record SchemaInfo(
    string Instance,
    string AppVersion,
    string Build,
    string Database,
    bool UpToDate,
    List<string> Pending,   // migration ids not yet applied
    List<string> Unknown);  // ids applied but unknown to this app
