namespace com.dalderix.Core;

/// <summary>
/// Camera/lens/capture telemetry for a photo — fills the browser's EXIF
/// panel and enables location display. Every field is nullable: sidecars
/// vary in how much they contain.
/// </summary>
public sealed record ExifInfo
{
    public string? CameraModel { get; init; }
    public string? CameraSerial { get; init; }
    public string? Lens { get; init; }
    public double? FNumber { get; init; }
    /// <summary>
    /// Stored in seconds, so a 1/250 shutter is 0.004.
    /// </summary>
    public double? ExposureSeconds { get; init; }
    public double? Iso { get; init; }
    public double? FocalLength { get; init; }
    public bool? FlashFired { get; init; }
    /// <summary>
    /// Latitude and Longitude are independently nullable, so one can be present without the other.
    /// </summary>
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
}
