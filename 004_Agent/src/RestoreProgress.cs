namespace com.dalderix.Agent.Core;

/// <summary>One progress event of a restore; <see cref="Phase"/> names the current stage and
/// <see cref="Current"/> the item being worked on, if any.</summary>
public sealed record RestoreProgress(
    string Phase, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal,
    int AlreadyThere, int Conflicts, int Failed, string? Current);
