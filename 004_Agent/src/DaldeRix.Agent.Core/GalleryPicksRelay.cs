using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Hands the client's gallery picks to the plug-in through <see cref="GalleryPicksFile"/>, and reports them
/// applied once the plug-in has put them into the catalog.
/// </summary>
public sealed class GalleryPicksRelay(AgentStateStore state, SyncEngine engine, ILogger log)
{
    public Task RelayAsync(string catalogPath, string? renditionDir, CancellationToken ct) =>
        throw new NotImplementedException("Lightroom plug-in bridge");
    public Task AppliedAsync(GalleryPicksAppliedMessage applied, string catalogPath, string? renditionDir, CancellationToken ct) =>
        throw new NotImplementedException("Lightroom plug-in bridge");
}
