/*
 * Defines a beta sign-up form's answers, a stored record adding an id, timestamps and a submission
 * count, and the fixed string values several form fields draw from.
 */
namespace com.dalderix.Core;

public sealed record BetaRequestForm(
    string Name,
    string Email,
    string Computer,
    string LightroomVersion,
    string LibrarySize,
    string LibraryLocation,
    string Catalogs,
    string Photography,
    string CurrentBackup,
    string GalleryService,
    bool CallsOk,
    string Notes);

public sealed record BetaRequestInfo(
    Guid Id,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int Submissions,
    BetaRequestForm Form);

/// <summary>The closed vocabularies the beta questions accept.</summary>
public static class BetaChoices
{
    public static readonly string[] Computer = ["mac", "windows"];

    public static readonly string[] LightroomVersion = ["15", "14", "13", "older", "unsure"];

    public static readonly string[] LibrarySize =
        ["under-100gb", "100gb-1tb", "1-4tb", "over-4tb", "unsure"];

    public static readonly string[] LibraryLocation = ["internal", "external", "network", "mixed"];

    /// <summary>
    /// Counts are kept as string ranges such as "2-3" and "4+", which is why the form's Catalogs
    /// field is a string, not a number.
    /// </summary>
    public static readonly string[] Catalogs = ["1", "2-3", "4+"];

    public static readonly string[] Photography = ["hobby", "paid"];
}
