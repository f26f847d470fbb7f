using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>Sends an upload that the service handed to object storage: part by part, straight to the part's address.</summary>
public sealed class DirectUploader(DaldeRixApiClient api, HttpClient s3, BandwidthLimiter? limiter, ILogger log)
{
    public static HttpClient SharedS3 { get; } = new();

    public Task<long> SendAsync(UploadStatus status, string filePath, CancellationToken ct) => throw new NotImplementedException("Back up now: the photo files");
}
