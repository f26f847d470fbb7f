/*
 * Holds one photo's catalog metadata as an immutable record; nullable members may be absent, and
 * properties are set only in object initializers.
 */
namespace com.dalderix.Core;

public sealed record PhotoRecord
{
    /// <summary>
    /// Required, so any initializer that leaves it out does not compile.
    /// </summary>
    public required string Uuid { get; init; }
    public double TouchTime { get; init; }
    public DateTimeOffset? CaptureTime { get; init; }
    public int? Rating { get; init; }
    /// <summary>
    /// Unlike Rating, this is not nullable, so an unset pick reads as 0.
    /// </summary>
    public int Pick { get; init; }
    public string? ColorLabel { get; init; }
    public string? FileName { get; init; }
    public string? FileFormat { get; init; }
    public string? RootFolderName { get; init; }
    public string? FolderPath { get; init; }
    public string? SidecarExtensions { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? Orientation { get; init; }
    public string? MasterUuid { get; init; }
    public string? CopyName { get; init; }
    public string? Caption { get; init; }
    public bool? Edited { get; init; }
    public string? Title { get; init; }
    public DateTimeOffset? ImportedAt { get; init; }
    public DateTimeOffset? DevelopEditedAt { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate the three lists without null checks
    /// when initializers omit them.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> People { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Collections { get; init; } = Array.Empty<string>();
    public ExifInfo? Exif { get; init; }
}
