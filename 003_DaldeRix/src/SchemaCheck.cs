namespace com.dalderix.Catalog;

/// <summary>
/// Outcome of comparing a catalog against what <see cref="CatalogReader"/> expects.
/// </summary>
public sealed record SchemaCheckResult(
    bool                    IsCompatible,
    IReadOnlyList<string>   Missing,
    IReadOnlyList<string>   Warnings,
    string?                 DbVersion,
    IReadOnlySet<string>    OptionalTablesPresent,
    bool                    HasIptcTitle,
    bool                    HasKeywordType = false)
{
    /// <summary>
    /// This text becomes the IncompatibleCatalogException message. Warnings appear only when
    /// compatible, e.g. "compatible (Adobe_DBVersion=?)" when no version was read.
    /// </summary>
    public override string ToString()
    {
        if (!IsCompatible) {
            return "incompatible: missing " + string.Join(", ", Missing);
        }
        return "compatible (Adobe_DBVersion=" + (DbVersion ?? "?") + (Warnings.Count > 0 ? "; " + string.Join(", ", Warnings) : "") + ")";
    }
}

/// <summary>
/// Thrown when a catalog is not compatible; carries the schema check result.
/// </summary>
public sealed class IncompatibleCatalogException(SchemaCheckResult result)
    : System.Exception("The catalog can't be read: " + result)
{
    public SchemaCheckResult Result { get; } = result;
}
