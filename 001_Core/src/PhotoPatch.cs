namespace com.dalderix.Core;

/// <summary>
/// A metadata-only update for a photo whose rendition files are unchanged.
/// It carries only the attributes below, identified by <see cref="Uuid"/>.
/// </summary>
public sealed record PhotoPatch
{
    public required string Uuid { get; init; }
    /// <summary>
    /// Unlike the other attributes, EditTime is not nullable, so it is always present and defaults
    /// to 0.
    /// </summary>
    public double EditTime { get; init; }
    public int? Rating { get; init; }
    public int? Pick { get; init; }
    public string? ColorLabel { get; init; }
    public IReadOnlyList<string>? Keywords { get; init; }
    public DateTimeOffset? CaptureTime { get; init; }
    public string? FileName { get; init; }
    public IReadOnlyList<string>? Collections { get; init; }
}
