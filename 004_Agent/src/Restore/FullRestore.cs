using com.dalderix.Core;
using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>Brings backed-up folders and the latest backup of each catalog back onto this computer.</summary>
public sealed class FullRestore(DaldeRixApiClient api, ILogger<FullRestore>? log = null)
{
    public static string TargetFor(string originalPath, string? below) => throw new NotImplementedException("Restore");

    public Task<FullRestoreReport> RunAsync(RestorePlan plan, string? below, IProgress<RestoreProgress> progress,
        CancellationToken ct) => throw new NotImplementedException("Restore");
}
