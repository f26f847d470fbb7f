using System.Text.Json;

namespace com.dalderix.Core;

/// <summary>The vault refused to store more (HTTP 507). The figures come from the refusal's body when it
/// gives them.</summary>
public sealed class QuotaExceededException(string message, long? usedBytes, long? quotaBytes) : Exception(message)
{
    public long? UsedBytes { get; } = usedBytes;
    public long? QuotaBytes { get; } = quotaBytes;

    /// <summary>Reads <c>usedBytes</c> and <c>quotaBytes</c> from a JSON body; any other body leaves them unknown.</summary>
    public static QuotaExceededException FromBody(string what, string body)
    {
        long? used = null, quota = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The object check matters: TryGetProperty throws on a non-object root, and the
            // JsonException catch would not catch that.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // A value that is not a whole number fitting Int64, such as 1.5 or a string,
                // leaves the figure null.
                if (doc.RootElement.TryGetProperty("usedBytes", out var u) && u.TryGetInt64(out var uv)) used = uv;
                if (doc.RootElement.TryGetProperty("quotaBytes", out var q) && q.TryGetInt64(out var qv)) quota = qv;
            }
        }
        catch (JsonException) { }
        return new QuotaExceededException($"{what} failed: storage full", used, quota);
    }
}
