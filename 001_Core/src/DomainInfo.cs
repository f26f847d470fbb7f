/*
 * Immutable records for a domain's status, target, check and live times and problem text, plus a
 * request carrying only a name.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace com.dalderix.Core
{
    public enum DomainStatus
    {
        /// <summary>
        /// Declared first, so it is value zero and the default for any unset DomainStatus.
        /// </summary>
        Unknown,
        Pending,
        Verified,
        CertificateProvisioned,
        Live,
        Problem,
    }

    public sealed record DomainInfo(
        string Name,
        DomainStatus Status,
        string Target,
        DateTimeOffset? CheckedAt,
        DateTimeOffset? LiveSince,
        string Problem);

    public sealed record SetDomainRequest(string Name);
}
