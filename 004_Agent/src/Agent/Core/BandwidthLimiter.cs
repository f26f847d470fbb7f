namespace com.dalderix.Agent.Core;

/// <summary>One upload speed limit shared by every upload the agent makes.</summary>
public sealed class BandwidthLimiter
{
    /// <summary>0 means no limit.</summary>
    public long BytesPerSecond { get; set; }

    public Task WaitAsync(int bytes, CancellationToken ct) => throw new NotImplementedException("Back up now: the photo files");
}
