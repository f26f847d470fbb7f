using System.Security.Cryptography;
using com.dalderix.Core;

namespace DaldeRix.Server;

/// <summary>Everything the stand-in holds, for its one account. Handlers change it under <see cref="Lock"/>.</summary>
public sealed class ServiceState
{
    public const string DeviceItem = "device";

    public Lock Lock { get; } = new();
    public long? QuotaBytes { get; set; }
    /// <summary>Uploads from an agent that offers it go straight to object storage, when at least this long.</summary>
    public long DirectFromBytes { get; set; }
    public int DirectPartBytes { get; set; } = 5 * 1024 * 1024;
    public TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(10);

    public Dictionary<Guid, PairingSession> Pairings { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, Source> Sources { get; } = new();
    public Dictionary<Guid, Catalog> Catalogs { get; } = new();
    public Dictionary<Guid, Upload> Uploads { get; } = new();
    /// <summary>Every file's bytes, once, by SHA-256: originals and folder files share it.</summary>
    public Dictionary<string, byte[]> Content { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<Guid, Gallery> Galleries { get; } = new();
    public List<(DiagnosticsReceipt Receipt, Device Device, string Note, byte[] Zip)> Diagnostics { get; } = new();
    /// <summary>Lists visitors sent, as the agents read them; Applied once Lightroom has them.</summary>
    public List<(GalleryPickChange Change, bool Applied)> PickChanges { get; } = new();

    /// <summary>Bytes stored for the account, which the quota is counted against.</summary>
    public long UsedBytes { get; set; }

    public T Read<T>(Func<T> f) { using (Lock.EnterScope()) return f(); }

    public Device? DeviceFor(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        using (Lock.EnterScope()) return Devices.GetValueOrDefault(key);
    }

    /// <summary>Null when <paramref name="bytes"/> more fit; else the refusal, HTTP 507 with the figures.</summary>
    public IResult? Refuse(long bytes) =>
        QuotaBytes is { } quota && UsedBytes + bytes > quota
            ? Results.Json(new { usedBytes = UsedBytes, quotaBytes = quota }, statusCode: StatusCodes.Status507InsufficientStorage)
            : null;

    /// <summary>A new upload of <paramref name="length"/> bytes that must hash to <paramref name="sha256"/>;
    /// <paramref name="completed"/> keeps the bytes, under the lock, once they are all in and verified.</summary>
    public Upload StartUpload(long length, string sha256, Action<byte[]> completed, bool direct = false)
    {
        var upload = new Upload
        {
            Id = Guid.NewGuid(), Length = length, Sha256 = sha256, Completed = completed,
            PartSize = direct && length >= DirectFromBytes ? DirectPartBytes : 0,
        };
        Uploads[upload.Id] = upload;
        if (length == 0) upload.Finish();
        return upload;
    }

    /// <summary>Keeps content; true when it is new, and counts it against the quota.</summary>
    public bool Store(string sha256, byte[] bytes)
    {
        if (!Content.TryAdd(sha256, bytes)) return false;
        UsedBytes += bytes.Length;
        return true;
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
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

/// <summary>A catalog as the service keeps it: its photos and its backups.</summary>
public sealed class Catalog
{
    public required Guid Id { get; init; }
    public required Device Device { get; init; }
    public required RegisterCatalogRequest Registration { get; init; }
    public Dictionary<string, PhotoRecord> Photos { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<Guid> Batches { get; } = new();
    /// <summary>Each photo's original, by the SHA-256 of its content.</summary>
    public Dictionary<string, string> Originals { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Rendition> Renditions { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What the plug-in exported for galleries, by photo and size ("poster", "full", ...).</summary>
    public Dictionary<(string Uuid, string Size), (double EditTime, byte[] Bytes)> GalleryExports { get; } = new();
    public int Uploaded { get; set; }
    public int Deduplicated { get; set; }
    public List<(CatalogBackupInfo Info, byte[] Gz)> Backups { get; } = new();
}

public sealed record Rendition(byte[] Jpeg, RenditionSource Source, double EditTime, string Size);

/// <summary>
/// Bytes on their way in, at offsets; complete once all are in and their hash is right. A direct upload
/// (<see cref="PartSize"/> set) takes numbered parts at signed addresses instead, put together on completion.
/// </summary>
public sealed class Upload
{
    public required Guid Id { get; init; }
    public required long Length { get; init; }
    public required string Sha256 { get; init; }
    public required Action<byte[]> Completed { get; init; }
    public MemoryStream Bytes { get; } = new();
    public bool Complete { get; private set; }
    public int PartSize { get; init; }
    public SortedDictionary<int, byte[]> Parts { get; } = new();
    public string Token { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public UploadStatus Status() => new(Id, Length, Bytes.Length, Complete,
        PartSize == 0 ? null : new DirectUpload(PartSize, Parts.Select(p => new DirectPart(p.Key, ETag(p.Value))).ToList()));

    public static string ETag(byte[] part) => "\"" + ServiceState.Sha256(part)[..32] + "\"";

    /// <summary>Checks the hash and hands the bytes on; a wrong hash starts the upload over.</summary>
    public bool Finish()
    {
        var bytes = Bytes.ToArray();
        if (ServiceState.Sha256(bytes) != Sha256)
        {
            Bytes.SetLength(0);
            return false;
        }
        Complete = true;
        Completed(bytes);
        return true;
    }
}

/// <summary>A backup folder: every version of every file it reported, deletions included, so it can be read
/// as of any time.</summary>
public sealed class Source
{
    public required Guid Id { get; init; }
    public required Guid DeviceId { get; init; }
    public required string LocalRoot { get; init; }
    public required string Label { get; init; }
    public DateTimeOffset? LastFullScanAt { get; set; }
    public string? PauseReason { get; set; }
    public Dictionary<string, List<FileVersion>> Files { get; } = new(StringComparer.Ordinal);

    /// <summary>The files as they were at <paramref name="at"/>: the latest version then whose bytes the service
    /// holds (a version still being uploaded doesn't hide the one before), unless deleted.</summary>
    public IEnumerable<(string RelPath, FileVersion Version)> Tree(DateTimeOffset at, ServiceState state) =>
        Files.Select(f => (f.Key, Version: f.Value.LastOrDefault(v => v.RecordedAt <= at && (v.Deleted || state.Content.ContainsKey(v.Sha256)))))
            .Where(f => f.Version is { Deleted: false })
            .Select(f => (f.Key, f.Version!));

    public SourceInfo Info(ServiceState state)
    {
        var now = Tree(DateTimeOffset.UtcNow, state).ToList();
        return new SourceInfo(Id, LocalRoot, Label, now.Count, now.Sum(f => f.Version.Size),
            Files.Values.Count(v => v[^1].Deleted), LastFullScanAt, PauseReason != null, PauseReason, null, 0);
    }
}

public sealed record FileVersion(string Sha256, long Size, DateTimeOffset MTime, DateTimeOffset RecordedAt, bool Deleted = false);

/// <summary>A client gallery over a catalog collection, with one pick list and its visitors (by token).</summary>
public sealed class Gallery
{
    public required Guid Id { get; init; }
    public required Catalog Catalog { get; init; }
    public required string CollectionPath { get; init; }
    public required string Slug { get; init; }
    public Guid ListId { get; } = Guid.NewGuid();
    public string ListName => "Picks";
    public Dictionary<string, (string Name, List<string> Picks)> Visitors { get; } = new(StringComparer.Ordinal);

    public IEnumerable<string> Photos => Catalog.Photos.Values
        .Where(p => p.Collections.Contains(CollectionPath, StringComparer.OrdinalIgnoreCase)).Select(p => p.Uuid);

    public GalleryInfo Info() => new()
    {
        Id = Id, CatalogId = Catalog.Id, CollectionPath = CollectionPath, Title = CollectionPath.Split('/')[^1], Slug = Slug,
        Enabled = true, Favorites = true, PhotoCount = Photos.Count(), Lists = [new GalleryListInfo(ListId, ListName, null, null)],
    };
}
