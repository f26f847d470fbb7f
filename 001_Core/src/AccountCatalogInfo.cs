namespace com.dalderix.Core;

/// <summary>One account's catalog entry: its device, plus the time and size of its newest
/// backup (null when there is none).</summary>
public sealed record AccountCatalogInfo(Guid Id,
                                        string DisplayName,
                                        string CatalogPath,
                                        string DeviceName,
                                        string DevicePlatform,
                                        DateTimeOffset? LatestBackupAt,
                                        long? LatestBackupSize);
