namespace com.dalderix.Agent.Core;

public sealed partial class FolderBackupEngine
{
    private Task<FolderScanReport> ScanCoreAsync(string root, string? label, bool confirmMassChange, bool forceFull,
        bool ignoreChangeMonitor, CancellationToken ct) => throw new NotImplementedException("Folder backup");
}
