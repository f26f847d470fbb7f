namespace com.dalderix.Core;

/// The account plans a library can be on.
public static class Plans
{
    /// Free while the beta runs.
    public const string Beta = "beta";

    /// 1 TB.
    public const long BetaQuotaBytes = 1_000_000_000_000L;
}
