namespace com.dalderix.Agent.Core;

/// <summary>End-to-end outcome of a full restore.</summary>
public sealed record FullRestoreReport(
    int Restored,               // files written this run
    int AlreadyThere,           // files already on disk, not written again
    long Bytes,                 // bytes of the Restored files
    IReadOnlyList<string> Conflicts,   // paths with a different file already there, listed for the user to resolve
    IReadOnlyList<string> Failed,       // items that failed this run
    IReadOnlyList<string> CatalogsRestored);  // account catalogs restored this run
