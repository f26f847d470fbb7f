using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>
/// Sends an upload that the service handed to object storage: each part goes straight to the address the
/// service signs for it, and the service is then told which parts make the file. Parts the service already
/// holds are not sent again, so a stopped upload resumes.
/// </summary>
public sealed class DirectUploader(DaldeRixApiClient api, HttpClient s3, BandwidthLimiter? limiter, ILogger log)
{
    /// <summary>Part addresses carry their own authorisation, so one plain client serves every upload.</summary>
    public static HttpClient SharedS3 { get; } = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <returns>The bytes sent.</returns>
    public async Task<long> SendAsync(UploadStatus status, string filePath, CancellationToken ct)
    {
        var direct = status.Direct!;
        var parts = direct.Parts.ToDictionary(p => p.PartNumber);
        // Ceiling division: a 10 MiB file in 4 MiB parts gives 3 parts, the last one 2 MiB. An
        // empty file gives 0 parts.
        var count = (int)((status.Length + direct.PartSize - 1) / direct.PartSize);
        // Never larger than the file, and at least one byte; one buffer is reused for every part.
        var buffer = new byte[Math.Min(direct.PartSize, Math.Max(status.Length, 1))];
        long sent = 0;
        await using (var fs = PathUtil.OpenShared(filePath, 64 * 1024, FileOptions.None))
        {
            for (var n = 1; n <= count; n++)
            {
                // Parts the service already lists are skipped, which is what lets an upload
                // resume.
                if (parts.ContainsKey(n)) continue;
                var offset = (n - 1) * direct.PartSize;
                var length = (int)Math.Min(direct.PartSize, status.Length - offset);
                fs.Seek(offset, SeekOrigin.Begin);
                await fs.ReadExactlyAsync(buffer.AsMemory(0, length), ct);

                // Each part's address is requested just before its send.
                var url = await api.RequestDirectPartAsync(status.UploadId, new DirectPartRequest(n), ct);
                if (limiter is not null) await limiter.WaitAsync(length, ct);
                using var resp = await s3.PutAsync(url.Url, new ByteArrayContent(buffer, 0, length), ct);
                resp.EnsureSuccessStatusCode();
                // Completion needs every part's ETag, so a missing one fails the upload.
                parts[n] = new DirectPart(n, resp.Headers.ETag?.Tag ?? throw new HttpRequestException($"Part {n} came back without an ETag"));
                sent += length;
            }
        }
        var done = await api.CompleteDirectUploadAsync(status.UploadId,
            new DirectCompleteRequest(parts.Values.OrderBy(p => p.PartNumber).ToList()), ct);
        if (!done.Complete) throw new HttpRequestException($"Upload {status.UploadId} was not completed");
        log.LogDebug("Direct upload {Upload}: {Sent:N0} bytes in {Count} part(s)", status.UploadId, sent, count);
        return sent;
    }
}
