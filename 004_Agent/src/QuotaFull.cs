using System.Globalization;

namespace com.dalderix.Agent.Core;

/// <summary>
/// A vault that cannot store another original. Backup is paused until the person makes room; already
/// backed-up originals are unaffected.
/// </summary>
/// <remarks>
/// This is <b>not</b> a folder state: a quota figure has nothing to do with any folder. It is one
/// agent-level fact, shown beside the activity line.
/// </remarks>
/// <param name="UsedBytes">From the vault's own storage response; null when it was not given.</param>
/// <param name="QuotaBytes">Null when the quota is unknown. Everything that needs a figure degrades to
/// words rather than a number.</param>
/// <param name="Since">When this flag was first set. Kept across <see cref="CheckAgainAt"/> moves, because
/// "full since" is the person's question and re-arming the timer must not reset it.</param>
/// <param name="CheckAgainAt">When the agent should ask again unprompted, so that freeing space lets backup
/// resume without the person having to do anything else.</param>
public sealed record QuotaFull(long? UsedBytes, long? QuotaBytes, DateTimeOffset Since, DateTimeOffset CheckAgainAt);

/// <summary>Storage-refusal state and wording.</summary>
/// <remarks>
/// <see cref="Exceeded"/> records a refusal from the vault; <see cref="Accepted"/> clears it once an
/// upload is accepted again.
/// </remarks>
public sealed class UploadQuota
{
    /// <summary>The one line the tray tooltip and the Home panel share.</summary>
    public const string Detail = "Backup is paused; nothing already backed up is affected.";

    /// <summary>
    /// How long an agent that has been told the vault is full waits before asking again on its own.
    /// </summary>
    public TimeSpan RecheckInterval { get; set; } = TimeSpan.FromHours(1);

    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>The current storage-full state, or null when uploads are not being refused.</summary>
    public QuotaFull? Full
    {
        get { using (_lock.EnterScope()) return _full; }
    }

    /// <summary>True while the vault is full and its <see cref="QuotaFull.CheckAgainAt"/> has not passed.</summary>
    /// <remarks>Null means not full, which is "may upload" - nothing ever reads a missing flag as paused.</remarks>
    public bool Paused
    {
        get { using (_lock.EnterScope()) return _full is { } f && Now() < f.CheckAgainAt; }
    }

    /// <summary>Raised with the new state whenever it is set or cleared (null when cleared).</summary>
    public event Action<QuotaFull>? Changed;

    /// <summary>
    /// A full vault was refused, and may be retested after <see cref="RecheckInterval"/>.
    ///
    /// Keeps the <see cref="QuotaFull.Since"/> and the last known figures when the new exception says less
    /// than the last one did.
    /// </summary>
    public void Exceeded(QuotaExceededException ex)
    {
        QuotaFull? changed;
        using (_lock.EnterScope())
        {
            var now = Now();
            _full = changed = new QuotaFull(
                // A response that gave just one figure must not overwrite the other with "unknown".
                ex.UsedBytes ?? _full?.UsedBytes,
                ex.QuotaBytes ?? _full?.QuotaBytes,
                _full?.Since ?? now,
                now + RecheckInterval);
        }
        Changed?.Invoke(changed);
    }

    /// <summary>
    /// An upload the vault accepted after we had been refused: clears the storage-full state, if any.
    /// </summary>
    public void Accepted()
    {
        using (_lock.EnterScope())
        {
            if (_full is null) return;
            _full = null;
        }
        Changed?.Invoke(null!);
    }

    public static string Size(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB", "PB"];
        double shown = bytes;
        int i = 0;
        for (; shown >= 1000 && i < units.Length - 1; shown /= 1000, i++) { }
        if (i == 0) return $"{bytes:N0} bytes";
        var rounded = Math.Round(shown, shown < 10 ? 1 : 0);
        var text = rounded == Math.Floor(rounded)
            ? rounded.ToString("0", CultureInfo.InvariantCulture)
            : rounded.ToString("0.0", CultureInfo.InvariantCulture);
        return $"{text} {units[i]}";
    }

    public static string Headline(QuotaFull f) => f.UsedBytes switch
    {
        { } used => $"Storage full: {Size(used)} used",
        _ => "Storage full",
    };

    private readonly Lock _lock = new();
    private QuotaFull? _full;
}
