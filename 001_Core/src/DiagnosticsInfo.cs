/*
 * Immutable record holding one diagnostics upload's ids, account and device names, receipt time,
 * byte count and note.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace com.dalderix.Core
{
    public sealed record DiagnosticsInfo(
        Guid Id,
        Guid AccountId,
        string AccountName,
        string DeviceName,
        DateTimeOffset ReceivedAt,
        long Bytes,
        string Note);
}
