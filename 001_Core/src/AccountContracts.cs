/*
 * Declares immutable value records for account deletion, AI keyword tagging settings and paged tag
 * changes, and starting a catalog backup; they carry data only and compare by value.
 */
using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

public sealed record DeleteAccountRequest(string AccountName, string Password);

public sealed record AccountDeletionInfo(string AccountName, DateTimeOffset DeletedAt, DateTimeOffset PurgeAfter);

public sealed record AiKeywordsSetting(bool On, DateTimeOffset? Since, string Version, string Wording, int TaggedPhotos);

/// <summary>
/// DeleteExisting defaults to false, so callers that omit it get false.
/// </summary>
public sealed record SetAiKeywordsRequest(bool On, bool DeleteExisting = false);

public sealed record AiTagChange(string Uuid, Guid CatalogId, IReadOnlyList<string> Keywords, string Caption,
                                 DateTimeOffset TaggedAt);

public sealed record AiTagChangesPage(IReadOnlyList<AiTagChange> Changes, string? Next, bool More);

public sealed record StartCatalogBackupRequest(string Sha256, long Size, long CompressedLength, string CompressedSha256);
