using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>Everything the stand-in holds, for its one account. Handlers change it under <see cref="Lock"/>.</summary>
public sealed class ServiceState
{
    public const string DeviceItem = "device";

    public Lock Lock { get; } = new();
    public long? QuotaBytes { get; set; }
    public TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(10);

    public Dictionary<Guid, PairingSession> Pairings { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, Source> Sources { get; } = new();

    public T Read<T>(Func<T> f) { using (Lock.EnterScope()) return f(); }

    public Device? DeviceFor(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        using (Lock.EnterScope()) return Devices.GetValueOrDefault(key);
    }
}

public sealed record Device(Guid Id, string Key, string Name, string Platform, string AgentVersion);

public sealed class PairingSession
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    public required string PollSecret { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required StartPairingRequest Request { get; init; }
    public Device? Device { get; set; }
}

public sealed class Source
{
    public required Guid Id { get; init; }
    public required string LocalRoot { get; init; }
    public required string Label { get; init; }
    public DateTimeOffset? LastFullScanAt { get; set; }
    public string? PauseReason { get; set; }

    public SourceInfo Info() => new(Id, LocalRoot, Label, 0, 0, 0, LastFullScanAt, PauseReason != null, PauseReason, null, 0);
}
