using System.Diagnostics;

namespace com.dalderix.Agent.Core;

/// <summary>
/// One upload speed limit shared by every upload the agent makes: each send asks for its bytes first. At
/// most a second's worth of unused allowance is saved up, and a change of limit applies to the very next ask,
/// also for a send already waiting.
/// </summary>
public sealed class BandwidthLimiter
{
    private readonly Lock _lock = new();
    private double _allowance;
    private long _last = Stopwatch.GetTimestamp();

    /// <summary>0 means no limit.</summary>
    public long BytesPerSecond { get; set; }

    public async Task WaitAsync(int bytes, CancellationToken ct)
    {
        while (true)
        {
            TimeSpan wait;
            using (_lock.EnterScope())
            {
                var (rate, now) = (BytesPerSecond, Stopwatch.GetTimestamp());
                // With no limit the saved allowance is dropped, so a limit switched on later
                // starts from nothing.
                if (rate <= 0) { (_allowance, _last) = (0, now); return; }
                // Refill by elapsed time, capped at one second's worth: at 1000 B/s, 0.5 s idle
                // adds 500 bytes, never above 1000.
                _allowance = Math.Min(rate, _allowance + Stopwatch.GetElapsedTime(_last, now).TotalSeconds * rate);
                _last = now;
                // A send may overdraw: the next one waits until the overdraft is paid off.
                if (_allowance >= 0) { _allowance -= bytes; return; }
                // Sleeps at most 0.25 s and then rechecks, so a changed limit is seen soon. At
                // 1000 B/s, 2000 bytes owed is 2 s, capped to 0.25 s.
                wait = TimeSpan.FromSeconds(Math.Min(-_allowance / rate, 0.25));
            }
            await Task.Delay(wait, ct);
        }
    }
}
