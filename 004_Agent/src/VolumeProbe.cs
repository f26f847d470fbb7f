namespace com.dalderix.Agent.Core;

/// <summary>
/// Whether a folder's volume is still there, checked with a hard time limit so a mount that has gone dead
/// cannot hold up the caller.
/// </summary>
/// <remarks>
/// <para>
/// <c>Directory.Exists</c> for a disconnected network mapping does not answer <c>false</c> quickly: the
/// redirector tries to reconnect and holds the call for seconds. So "is this folder there" is a blocking
/// question with no timeout of its own.
/// </para>
/// <para>
/// Each check therefore runs on its own background thread, and the caller waits at most
/// <see cref="Timeout"/> for it. Overlapping checks for one folder share one thread rather than piling up
/// behind a dead mount. A check left running at the end of the process is a background thread, which does
/// not keep it running - the one waiting on it gets <c>false</c> at the timeout and proceeds.
/// </para>
/// </remarks>
public sealed class VolumeProbe
{
    /// <summary>How long a caller waits for the answer before counting the folder as not there.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Swapped by the tests; the real check is <see cref="Directory.Exists(string)"/>. A check that throws
    /// counts as not there.
    /// </summary>
    public Func<string, bool> Exists { get; init; } = Directory.Exists;

    /// <summary>
    /// Keys are ordinal, so "D:\Photos" and "d:\photos" get separate entries and separate probe
    /// threads. Completed entries are overwritten, never removed.
    /// </summary>
    private readonly Dictionary<string, Task<bool>> _inFlight =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _inFlight, which concurrent callers read and write.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>Whether the folder's volume answers within <see cref="Timeout"/>.</summary>
    public async Task<bool> RespondsAsync(string folder, CancellationToken ct = default)
    {
        TaskCompletionSource<bool> tcs;
        Task<bool> check;
        using (_lock.EnterScope())
        {
            // While the last check for this folder is still in flight, wait on it rather than starting
            // another: a dead mount would otherwise spawn a thread on every ask, each left hanging forever
            // since a filesystem call cannot be cancelled by the timeout below.
            if (!_inFlight.TryGetValue(folder, out check!) || check.IsCompleted)
            {
                // Without this, awaiting callers would resume on the probe thread when
                // TrySetResult runs.
                tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var thread = new Thread(() =>
                {
                    try { tcs.TrySetResult(Exists(folder)); }
                    catch { tcs.TrySetResult(false); }
                })
                { IsBackground = true, Name = "DaldeRix volume probe" };
                // A blocking call cannot be cancelled, so it needs a thread the process can leave behind.
                // Every caller for this folder waits the timeout and gets the same false; the filesystem's
                // own answer lands whenever it arrives.
                thread.Start();
                _inFlight[folder] = check = tcs.Task;
            }
        }
        // Each caller's timeout starts here, so a caller joining a check that has already stalled
        // four seconds still waits the full five. Cancellation throws rather than answering false,
        // and it never stops the probe thread.
        try { return await check.WaitAsync(Timeout, ct); }
        // The timeout is the whole point: answer for a stalled mount without waiting on it.
        catch (TimeoutException) { return false; }
    }

    /// <summary>Checks every folder - in parallel, so one stalled volume costs one timeout, not one per folder.</summary>
    public async Task<HashSet<string>> RespondingAsync(
        IEnumerable<string> folders, CancellationToken ct = default)
    {
        // Materialized once so the result indexes below line up with these folders.
        var list = folders.ToList();
        var ok = await Task.WhenAll(list.Select(f => RespondsAsync(f, ct)));
        // Task.WhenAll keeps input order: [A, B, C] with [true, false, true] gives {A, C}.
        return list.Where((_, i) => ok[i]).ToHashSet(StringComparer.Ordinal);
    }
}
