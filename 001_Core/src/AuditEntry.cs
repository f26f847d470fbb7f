using System;
using System.Collections.Generic;

namespace com.dalderix.Core;

/// One line of the audit trail.
///
/// <paramref name="Id"/> is the row's own record number, not its position in
/// the log — the timeline pages older entries on it (<c>before=</c>), and a
/// position would shift as new entries came in.
public sealed record AuditEntry(
    long Id,
    DateTimeOffset At,
    string Who,
    string Action,
    string Target,
    string? Detail);

/// One page of the audit trail, newest first.
///
/// <paramref name="Before"/> is the <c>before=</c> the server echoed back —
/// the cursor for the page after this one. Null when there is nothing older,
/// which is what hides the Older Entries control.
public sealed record AuditPage(
    IReadOnlyList<AuditEntry> Items,
    long? Before);
