using com.dalderix.Core;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Time is optional and may be null.
/// </summary>
public sealed record HeartbeatMessage(double? Time) : PluginMessage;

public sealed record GoodbyeMessage : PluginMessage;

/// <summary>
/// Photos that changed since the agent last wrote. <see cref="Photos"/> is entire photo
/// records, not patches; <see cref="ToPatches"/> turns every entry that has a UUID into
/// a patch.
/// </summary>
public sealed record ChangesMessage(IReadOnlyList<PluginPhoto>? Photos) : PluginMessage
{
    /// <summary>
    /// A null list gives an empty one, and entries with a null or empty UUID are dropped rather
    /// than failing ToPatch.
    /// </summary>
    public IReadOnlyList<PhotoPatch> ToPatches() =>
        (Photos ?? Array.Empty<PluginPhoto>())
            .Where(p => !string.IsNullOrEmpty(p.Uuid))
            .Select(p => p.ToPatch())
            .ToList();
}

/// <summary>
/// A Lightroom photo as it stands after an edit, as reported by the plugin.
/// </summary>
public sealed record PluginPhoto(
    string Uuid,
    double LastEditTime,
    int? Rating,
    int? PickStatus,
    string? ColorLabel,
    IReadOnlyList<string>? Keywords,
    double? DateTimeOriginal,
    string? FileName,
    IReadOnlyList<string>? Collections = null)
{
    /// <summary>
    /// Everything this entry said about the photo, as an edit the catalog can be brought up
    /// to. The colour label is normalised here rather than on the Lua side.
    /// </summary>
    public PhotoPatch ToPatch() => new()
    {
        Uuid = Uuid.ToUpperInvariant(),
        EditTime = LastEditTime,

        // A missing rating is reported as 0 — except when the entry carries collections but
        // no keywords: then the rating is left unchanged.
        Rating = Rating ?? (Collections == null || Keywords != null ? 0 : null),
        Pick = PickStatus,
        ColorLabel = NormalizeColor(ColorLabel),
        Keywords = Keywords,
        CaptureTime = DateTimeOriginal is { } epoch
            ? LrTime.ToDateTimeOffset(epoch)
            : null,
        FileName = FileName,
        Collections = Collections,
    };

    /// <summary>
    /// Normalises a colour label: <c>""</c> and <c>"none"</c> mean no label and become
    /// <c>""</c>; any other label gets an upper-case first letter.
    /// </summary>
    public static string? NormalizeColor(string? c) => c switch
    {
        null => null,
        "" or "none" => "",
        // Upper-case only the first letter.
        _ => char.ToUpperInvariant(c[0]) + c[1..],
    };
}
