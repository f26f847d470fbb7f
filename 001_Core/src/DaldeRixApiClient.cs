/*
 * Wraps the server's REST API as typed async methods over one injected HttpClient. Each method
 * sends a request to a relative path, writes and reads bodies with the shared JsonOptions, and
 * turns chosen status codes into null, false or a status enum; other failures throw through
 * EnsureOk or PostAsync. Credentials and flags are set on the client's DefaultRequestHeaders by
 * the DeviceKey, SessionToken and OfferDirectUploads properties, so every later call carries them.
 * Public gallery calls build their own request through PublicRequest, which adds per-request token
 * and visitor headers, and most of them report through a PublicResult built by ReadPublic instead
 * of throwing. Streaming downloads return the open response or stream, and the caller then owns
 * it.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace com.dalderix.Core;

/// <summary>
/// Keeps no state of its own apart from the HttpClient. Because every path here is relative, the
/// client must have a BaseAddress; any other code that uses the same HttpClient also sends the
/// headers these properties set.
/// </summary>
public sealed class DaldeRixApiClient
{
    /// <summary>
    /// This is the only instance state. The class never disposes it, so the caller that supplied
    /// the client keeps control of its lifetime.
    /// </summary>
    readonly HttpClient _http;

    /// <summary>
    /// The constructor takes the client as given. Base address, timeouts and handlers are whatever
    /// the caller configured.
    /// </summary>
    public DaldeRixApiClient(HttpClient http) => _http = http;


    /// <summary>
    /// JsonSerializerDefaults.Web gives camelCase property names and case-insensitive reading.
    /// JsonStringEnumConverter writes enums by name, so PasswordSignInStatus.Ok goes out as "Ok"
    /// and not as a number. Each call returns a new instance; the class itself uses the cached
    /// JsonOptions.
    /// </summary>
    public static JsonSerializerOptions CreateJsonOptions() => new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Returns the same client this class sends through, so requests made on it directly also carry
    /// the device key, the bearer token and the direct-upload flag.
    /// </summary>
    public HttpClient Http => _http;

    /// <summary>
    /// The device key is kept only as a default header, so the getter reads it back from the client
    /// instead of from a field.
    /// </summary>
    public string? DeviceKey
    {
        // Returns the first value of the header, or null when the header is not present.
        get =>
            _http.DefaultRequestHeaders.TryGetValues("X-DaldeRix-Device-Key", out IEnumerable<string>? vs) ? vs.FirstOrDefault() : null;
        set
        {
            // Remove runs first because Add would append a second value, not replace the old one.
            // Setting null or an empty string therefore leaves the header removed.
            _http.DefaultRequestHeaders.Remove("X-DaldeRix-Device-Key");
            if (!string.IsNullOrEmpty(value))
            {
                _http.DefaultRequestHeaders.Add("X-DaldeRix-Device-Key", value);
            }
        }
    }

    /// <summary>
    /// The session is the Authorization header with the Bearer scheme, sent on every request made
    /// through the client.
    /// </summary>
    public string? SessionToken
    {
        // Reads only the Parameter part, whatever the scheme is. With no Authorization header set,
        // the result is null.
        get => _http.DefaultRequestHeaders.Authorization?.Parameter;
        set
        {
            // Null or an empty string removes the header completely, so requests made after that
            // carry no session.
            _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(value)
                ? null
                : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", value);
        }
    }

    /// <summary>
    /// Any non-success status throws through EnsureSuccessStatusCode. Unlike EnsureOk, that
    /// exception does not include the response body, and a 507 is not turned into a quota
    /// exception.
    /// </summary>
    public async Task RequestSignInLinkAsync(string email, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/auth/link", new SignInLinkRequest(email), JsonOptions, ct);
        resp.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Returns true on success and false on 404. Every other failure throws with the status and
    /// body.
    /// </summary>
    public async Task<bool> SetPasswordAsync(string token, string password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/auth/set-password", new SetPasswordRequest(token, password), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return false; // The token has already been used, or never existed.
        }
        await EnsureOk(resp, "POST set-password", ct);
        return true;
    }

    /// <summary>
    /// The PasswordSignInResponse is filled only when the status is Ok; Locked and Wrong always
    /// come with null.
    /// </summary>
    public async Task<(PasswordSignInStatus, PasswordSignInResponse?)> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/auth/password", new PasswordSignInRequest(email, password), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) {
            return (PasswordSignInStatus.Locked, null); // Too many wrong tries.
        }
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            return (PasswordSignInStatus.Wrong, null); // Wrong, or this account has no password.
        }
        // EnsureOk runs before the body is read, so Ok is only ever paired with a 2xx response.
        // Statuses other than 429 and 400 throw.
        await EnsureOk(resp, "POST password", ct);
        PasswordSignInResponse r = await resp.Content.ReadFromJsonAsync<PasswordSignInResponse>(JsonOptions, ct)!;
        return (PasswordSignInStatus.Ok, r);
    }


    /// <summary>
    /// Takes the challenge token and code from an earlier sign-in step. Returns null on 400, throws
    /// on any other failure, and otherwise returns the deserialized session info.
    /// </summary>
    public async Task<WebSessionInfo?> VerifySignInCodeAsync(string challengeToken, string code, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/auth/verify", new VerifyCodeRequest(challengeToken, code), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            return null; // Wrong, or expired.
        }
        await EnsureOk(resp, "POST verify", ct);
        return await resp.Content.ReadFromJsonAsync<WebSessionInfo>(JsonOptions, ct);
    }

    /// <summary>
    /// Depends on the bearer header set through SessionToken. A 401 gives null, and other failures
    /// throw HttpRequestException without the body text.
    /// </summary>
    public async Task<SignedInUser?> MeAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/auth/me", ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
            return null; // No session, or it has been signed out.
        }
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<SignedInUser>(JsonOptions, ct);
    }

    /// <summary>
    /// Reports its outcome with PasswordSignInStatus: 429 gives Locked, 400 gives Wrong, and 2xx
    /// gives Ok. The password may be null and is then sent as a JSON null.
    /// </summary>
    public async Task<PasswordSignInStatus> SetEmailCodeAsync(bool on, string? password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/auth/email-code", new SetEmailCodeRequest(on, password), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) {
            return PasswordSignInStatus.Locked;
        }
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            return PasswordSignInStatus.Wrong;
        }
        await EnsureOk(resp, "POST email-code", ct);
        return PasswordSignInStatus.Ok;
    }

    /// <summary>
    /// Only transport errors and cancellation can throw here, because the response status is never
    /// checked. This method does not clear SessionToken.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Kills the session; the caller drops the token locally.
        using HttpResponseMessage _ = await _http.PostAsync("api/auth/signout", null, ct);
    }

    /// <summary>
    /// Goes through PostAsync, so a 507 throws QuotaExceededException and any other non-2xx status
    /// throws HttpRequestException.
    /// </summary>
    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest req, CancellationToken ct = default) =>
        await PostAsync<RegisterDeviceRequest, RegisterDeviceResponse>("api/devices", req, ct);

    public async Task<RegisterCatalogResponse> RegisterCatalogAsync(RegisterCatalogRequest req, CancellationToken ct = default) =>
        await PostAsync<RegisterCatalogRequest, RegisterCatalogResponse>("api/catalogs", req, ct);

    /// <summary>
    /// The catalog in the URL comes from the change set itself, so the path and the body always
    /// name the same catalog.
    /// </summary>
    public async Task<ChangeSetResult> PushChangesAsync(MetadataChangeSet changes, CancellationToken ct = default) =>
        await PostAsync<MetadataChangeSet, ChangeSetResult>($"api/catalogs/{changes.CatalogId}/changes", changes, ct);

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status. The fallback empty page, built from the
    /// query's own Page and PageSize with a total of 0, is used only when the body is JSON null.
    /// </summary>
    public async Task<PagedResult<PhotoSummary>> SearchPhotosAsync(PhotoQuery q, CancellationToken ct = default)
    {
        return await _http.GetFromJsonAsync<PagedResult<PhotoSummary>>("api/photos?" + PhotoQueryString(q), JsonOptions, ct)
               ?? new PagedResult<PhotoSummary>(Array.Empty<PhotoSummary>(), 0, q.Page, q.PageSize);
    }

    /// <summary>
    /// Uses the same query string as SearchPhotosAsync, so the day runs cover exactly the photos
    /// the same filters would find.
    /// </summary>
    public async Task<IReadOnlyList<PhotoDayRun>> PhotoDaysAsync(
        PhotoQuery q, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<PhotoDayRun>>("api/photos/days?" + PhotoQueryString(q), JsonOptions, ct)
        ?? new List<PhotoDayRun>();

    /// <summary>
    /// Builds the filter query without a leading '?'. page and pageSize are always present; every
    /// other key appears only when its filter is set. Strings are escaped with
    /// Uri.EscapeDataString, while numbers, Guids and enum names go in as they are. Example:
    /// Page=2, PageSize=50, Q="red car", MinRating=3 and all else unset gives
    /// "page=2&amp;pageSize=50&amp;q=red%20car&amp;minRating=3".
    /// </summary>
    static string PhotoQueryString(PhotoQuery q)
    {
        var qs = new List<string> { $"page={q.Page}", $"pageSize={q.PageSize}" };
        // A Q that is empty or only whitespace is left out.
        if (!string.IsNullOrWhiteSpace(q.Q)) {
            qs.Add("q=" + Uri.EscapeDataString(q.Q));
        }
        // The Guid uses its default hyphenated form, which needs no escaping.
        if (q.CatalogId is { } cid) {
            qs.Add($"catalogId={cid}");
        }
        if (q.MinRating is { } r) {
            qs.Add($"minRating={r}");
        }
        if (!string.IsNullOrWhiteSpace(q.Keyword)) {
            qs.Add("keyword=" + Uri.EscapeDataString(q.Keyword));
        }
        if (!string.IsNullOrWhiteSpace(q.Person)) {
            qs.Add("person=" + Uri.EscapeDataString(q.Person));
        }
        // Written out by hand because bool.ToString gives "True" and "False" with capitals.
        if (q.Picked is { } picked) {
            qs.Add("picked=" + (picked ? "true" : "false"));
        }
        if (q.Edited is { } edited) {
            qs.Add("edited=" + (edited ? "true" : "false"));
        }
        // Unlike Q or Keyword, Root and Folder are sent whenever they are non-null, so an empty
        // string still produces "root=" or "folder=".
        if (q.Root is { } root) {
            qs.Add("root=" + Uri.EscapeDataString(root));
        }
        if (q.Folder is { } folder) {
            qs.Add("folder=" + Uri.EscapeDataString(folder));
        }
        // Just the folder itself, no descendants.
        if (q.Folder is not null && !q.Subfolders) {
            // Subfolders true never adds anything, and Subfolders false without a folder is
            // dropped as well.
            qs.Add("subfolders=false");
        }
        // This check is IsNullOrEmpty, not IsNullOrWhiteSpace, so a whitespace-only Collection is
        // still sent, escaped.
        if (!string.IsNullOrEmpty(q.Collection)) {
            qs.Add("collection=" + Uri.EscapeDataString(q.Collection));
        }
        // CaptureTime is never written, so a request with no sort and one sorted by CaptureTime
        // look the same on the wire. Any other value is sent as its enum name.
        if (q.Sort != PhotoSort.CaptureTime) {
            qs.Add("sort=" + q.Sort);
        }
        // A null Desc sends no direction at all; true and false are both sent explicitly.
        if (q.Desc is { } d) {
            qs.Add("desc=" + (d ? "true" : "false"));
        }
        // Each flag repeats the key, for example "flag=A&flag=B". A null Flags list counts as
        // empty.
        foreach (PickFlag f in q.Flags ?? Array.Empty<PickFlag>()) {
            qs.Add("flag=" + f);
        }
        if (q.HideRejected) {
            qs.Add("hideRejected=true");
        }
        // ratingOp is sent only with a rating and only when it differs from AtLeast. Rating=4 with
        // AtLeast gives "rating=4"; any other op adds "&ratingOp=" plus its name.
        if (q.Rating is { } rate) {
            qs.Add($"rating={rate}");
            if (q.RatingOp != RatingOp.AtLeast) {
                qs.Add("ratingOp=" + q.RatingOp);
            }
        }
        foreach (ColorLabel c in q.Labels ?? Array.Empty<ColorLabel>()) {
            qs.Add("label=" + c);
        }
        foreach (PhotoKind k in q.Kinds ?? Array.Empty<PhotoKind>()) {
            qs.Add("kind=" + k);
        }
        // Repeats each key once per value. Keyword and Person above use the same keys as Keywords
        // and PeopleAny, so when both forms are set they end up as one combined run of repeated
        // keys.
        AddMany("keyword", q.Keywords);
        AddMany("person", q.PeopleAny);
        AddMany("collection", q.Collections);
        AddMany("camera", q.Cameras);
        AddMany("lens", q.Lenses);
        AddMany("fileType", q.FileTypes);
        AddMany("date", q.Dates);
        AddMany("focal", q.Focal);
        AddMany("aperture", q.Apertures);
        AddMany("shutter", q.Shutters);
        AddMany("iso", q.Isos);
        AddMany("gps", q.Gps);
        AddMany("orientation", q.Orientations);
        AddMany("flash", q.Flash);

        // Callers add the '?' or '&' in front. Because page always comes first, the result is
        // never empty.
        return string.Join('&', qs);

        // The local function appends to the captured qs list, escapes each value, and treats a
        // null list as empty.
        void AddMany(string key, IReadOnlyList<string>? values)
        {
            foreach (string v in values ?? Array.Empty<string>()) {
                qs.Add(key + "=" + Uri.EscapeDataString(v));
            }
        }
    }

    /// <summary>
    /// Page and page size are put into the URL directly. The fallback page used on a JSON null body
    /// also echoes them and gives zero for both counts.
    /// </summary>
    public async Task<DeletedPhotosPage> DeletedPhotosAsync(
        int page, int pageSize, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<DeletedPhotosPage>(
            $"api/photos/deleted?page={page}&pageSize={pageSize}", JsonOptions, ct)
        ?? new DeletedPhotosPage(Array.Empty<PhotoSummary>(), 0, page, pageSize, 0);

    /// <summary>
    /// Goes through PostAsync, so it has the same quota and failure exceptions as the other plain
    /// posts.
    /// </summary>
    public Task<RestorePhotosResult> RestorePhotosAsync(
        RestorePhotosRequest req, CancellationToken ct = default) =>
        PostAsync<RestorePhotosRequest, RestorePhotosResult>("api/photos/restore", req, ct);

    // ---- uploads ---------------------------------------------------------

    public Task<UploadStatus> StartUploadAsync(
        Guid catalogId, StartUploadRequest req, CancellationToken ct = default) =>
        PostAsync<StartUploadRequest, UploadStatus>($"api/catalogs/{catalogId}/uploads", req, ct);

    /// <summary>
    /// A 404 gives null, so the caller can tell an unknown upload apart from a failure, which
    /// throws.
    /// </summary>
    public async Task<UploadStatus?> GetUploadAsync(Guid uploadId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync($"api/uploads/{uploadId}", ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET upload", ct);
        return await resp.Content.ReadFromJsonAsync<UploadStatus>(JsonOptions, ct);
    }

    /// <summary>Put one contiguous run of bytes at <paramref name="offset"/>.</summary>
    public async Task<UploadStatus> PutChunkAsync(
        Guid uploadId, long offset, ReadOnlyMemory<byte> chunk,
        CancellationToken ct = default)
    {
        // Sends the chunk's bytes as the whole body, and the offset travels in the query string.
        using var content = new ReadOnlyMemoryContent(chunk);
        // Marked as raw bytes, not JSON.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        using HttpResponseMessage resp =
            await _http.PutAsync($"api/uploads/{uploadId}?offset={offset}", content, ct);
        // A 409 does not throw; its body is read as an UploadStatus, just as on success.
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            // The caller adopts the server's offset and resends from there.
            return (await resp.Content.ReadFromJsonAsync<UploadStatus>(JsonOptions, ct))!;
        }
        await EnsureOk(resp, "PUT chunk", ct);
        // Success and 409 both return an UploadStatus, so the caller tells them apart only by what
        // the status contains, not by the return type.
        return (await resp.Content.ReadFromJsonAsync<UploadStatus>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Returns false on 409 and true on success; other failures throw. size goes into the URL raw
    /// (default "2048"), and source is sent as its enum name.
    /// </summary>
    public async Task<bool> PutRenditionAsync(
        Guid catalogId, string uuid, byte[] jpeg, RenditionSource source, double editTime,
        string size = "2048", CancellationToken ct = default)
    {
        // The JPEG bytes are sent as they are, with no re-encoding.
        using var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        // The uuid is escaped because it is a path segment. editTime is formatted with the
        // invariant culture, so 1712.5 is always written "1712.5" and never "1712,5", whatever the
        // thread culture is.
        string path = $"api/catalogs/{catalogId}/photos/{Uri.EscapeDataString(uuid)}/rendition?size={size}&source={source}&editTime={editTime.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        using HttpResponseMessage resp = await _http.PutAsync(path, content, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            return false; // Already rendered from edits at least this fresh.
        }
        await EnsureOk(resp, "PUT rendition", ct);
        return true;
    }

    /// <summary>
    /// Throws on a non-success status; null comes back only when the body is JSON null.
    /// </summary>
    public async Task<GalleryExportsWanted?> GetWantedGalleryExportsAsync(Guid catalogId, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<GalleryExportsWanted>(
            $"api/catalogs/{catalogId}/gallery-exports/wanted", JsonOptions, ct);

    /// <summary>
    /// Note that ct comes before size in the parameter list. Returns false on 409 and true on
    /// success.
    /// </summary>
    public async Task<bool> PutGalleryExportAsync(
        Guid catalogId, string uuid, byte[] jpeg, double editTime,
        CancellationToken ct = default, string? size = null)
    {
        using var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        // When size is set it comes first with a trailing '&'. Example: size "1600" and editTime
        // 12.5 give "gallery-export?size=1600&editTime=12.5"; size null gives
        // "gallery-export?editTime=12.5".
        string path = $"api/catalogs/{catalogId}/photos/{Uri.EscapeDataString(uuid)}/gallery-export?" +
            (size is null ? "" : "size=" + Uri.EscapeDataString(size) + "&") +
            $"editTime={editTime.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        using HttpResponseMessage resp = await _http.PutAsync(path, content, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            return false; // Stale — the photo was edited while this rendered.
        }
        await EnsureOk(resp, "PUT gallery export", ct);
        return true;
    }

    /// <summary>
    /// The upload-start variant of PutGalleryExportAsync: a 409 gives null instead of a status, and
    /// other failures throw.
    /// </summary>
    public async Task<UploadStatus?> StartGalleryExportUploadAsync(
        Guid catalogId, string uuid, GalleryExportUploadRequest req,
        CancellationToken ct = default)
    {
        string path = $"api/catalogs/{catalogId}/photos/{Uri.EscapeDataString(uuid)}/gallery-export/uploads";
        using HttpResponseMessage resp =
            await _http.PostAsJsonAsync(path, req, JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            return null;
        }
        await EnsureOk(resp, "POST gallery export upload", ct);
        return await resp.Content.ReadFromJsonAsync<UploadStatus>(JsonOptions, ct);
    }

    /// <summary>
    /// Goes through PostAsync for its 507 and failure handling.
    /// </summary>
    public Task<StartCatalogBackupResult> StartCatalogBackupAsync(
        Guid catalogId, StartCatalogBackupRequest req, CancellationToken ct = default) =>
        PostAsync<StartCatalogBackupRequest, StartCatalogBackupResult>(
            $"api/catalogs/{catalogId}/backups", req, ct);

    /// <summary>
    /// Throws on a non-success status. An empty list is returned only when the body is JSON null.
    /// </summary>
    public async Task<IReadOnlyList<CatalogBackupInfo>> ListCatalogBackupsAsync(Guid catalogId, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<CatalogBackupInfo>>($"api/catalogs/{catalogId}/backups", JsonOptions, ct)
        ?? new List<CatalogBackupInfo>();

    /// <summary>
    /// On success neither the response nor the stream is disposed here. The caller must dispose the
    /// returned stream; on failure EnsureOk disposes the response before it throws.
    /// </summary>
    public async Task<Stream> DownloadCatalogBackupAsync(Guid catalogId, Guid backupId, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once the headers arrive, so the backup is streamed and never
        // buffered whole.
        HttpResponseMessage resp = await _http.GetAsync(
            $"api/catalogs/{catalogId}/backups/{backupId}/download",
            HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureOk(resp, "GET backup", ct);
        return await resp.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>
    /// Throws on a non-success status; null only for a JSON null body.
    /// </summary>
    public async Task<BackupStatus?> GetBackupStatusAsync(Guid catalogId, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<BackupStatus>($"api/catalogs/{catalogId}/backup-status", JsonOptions, ct);

    /// <summary>
    /// Lists catalogs for the signed-in account. An empty list stands for a JSON null body.
    /// </summary>
    public async Task<IReadOnlyList<AccountCatalogInfo>> ListAccountCatalogsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<AccountCatalogInfo>>("api/account/catalogs", JsonOptions, ct)
        ?? new List<AccountCatalogInfo>();

    // ---- account ---------------------------------------------------------

    public async Task<(AccountDeletionInfo? Deletion, string? Error)> DeleteAccountAsync(string accountName, string password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/account/delete", new DeleteAccountRequest(accountName, password), JsonOptions, ct);
        // On success the Error part is always null, and Deletion is whatever the body deserializes
        // to.
        if (resp.IsSuccessStatusCode) {
            AccountDeletionInfo? deletion = await resp.Content.ReadFromJsonAsync<AccountDeletionInfo>(JsonOptions, ct);
            return (deletion, null);
        }
        // A 401 throws through EnsureOk instead of becoming an error string, so a lost session
        // surfaces as an exception.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
            await EnsureOk(resp, "POST delete account", ct);
        }
        // Any other failure reads the body's "error" property. A body that is not JSON, has no
        // such property (KeyNotFoundException) or is not an object or string
        // (InvalidOperationException) falls back to the generic message.
        try {
            JsonElement body = await resp.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, ct);
            return (null, body.GetProperty("error").GetString());
        } catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) {
            return (null, "The account couldn't be deleted.");
        }
    }

    /// <summary>
    /// The token is escaped into the path. A 404 gives null, and other failures throw.
    /// </summary>
    public async Task<AccountDeletionInfo?> GetAccountUndoAsync(string token, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/account-undo/" + Uri.EscapeDataString(token), ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET account undo", ct);
        return await resp.Content.ReadFromJsonAsync<AccountDeletionInfo>(JsonOptions, ct);
    }

    /// <summary>
    /// Returns true on success and false on 404; anything else throws.
    /// </summary>
    public async Task<bool> UndoAccountDeletionAsync(string token, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/public/account-undo/" + Uri.EscapeDataString(token), null, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return false;
        }
        await EnsureOk(resp, "POST account undo", ct);
        return true;
    }

    /// <summary>
    /// Any non-success throws, including 507 as a QuotaExceededException.
    /// </summary>
    public async Task<StorageInfo> GetStorageAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/account/storage", ct);
        await EnsureOk(resp, "GET storage", ct);
        return (await resp.Content.ReadFromJsonAsync<StorageInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Reads the current setting; failures throw.
    /// </summary>
    public async Task<AiKeywordsSetting> GetAiKeywordsAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/account/ai-keywords", ct);
        await EnsureOk(resp, "GET ai-keywords", ct);
        return (await resp.Content.ReadFromJsonAsync<AiKeywordsSetting>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Sends both flags in one PUT and returns the setting as the server reports it afterwards.
    /// </summary>
    public async Task<AiKeywordsSetting> SetAiKeywordsAsync(bool on, bool deleteExisting = false, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/account/ai-keywords", new SetAiKeywordsRequest(on, deleteExisting), JsonOptions, ct);
        await EnsureOk(resp, "PUT ai-keywords", ct);
        return (await resp.Content.ReadFromJsonAsync<AiKeywordsSetting>(JsonOptions, ct))!;
    }

    /// <summary>
    /// The outcome comes back as a value for success (Saved), 400 (Invalid) and 429 (Busy); only
    /// other statuses throw.
    /// </summary>
    public async Task<(BetaRequestOutcome Outcome, string? Message)> SubmitBetaRequestAsync(BetaRequestForm form, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/public/beta-requests", form, JsonOptions, ct);
        if (resp.IsSuccessStatusCode) {
            return (BetaRequestOutcome.Saved, null);
        }
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            // The message is the raw body with whitespace and one layer of surrounding quotes
            // trimmed. For example, the body "\"Email is required\"" followed by a newline becomes
            // Email is required. Escape sequences inside the quotes are not decoded.
            string body = await resp.Content.ReadAsStringAsync(ct);
            return (BetaRequestOutcome.Invalid, body.Trim().Trim('"'));
        }
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) {
            return (BetaRequestOutcome.Busy, null);
        }
        await EnsureOk(resp, "POST beta request", ct);
        return (BetaRequestOutcome.Busy, null);
    }

    /// <summary>
    /// Throws on a non-success status; null only when the body is JSON null.
    /// </summary>
    public async Task<AlertsInfo?> GetAlertsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<AlertsInfo>("api/alerts", JsonOptions, ct);

    /// <summary>
    /// The date, or null, is sent as is, and the alerts come back as the server now reports them.
    /// </summary>
    public async Task<AlertsInfo> SetAwayAsync(DateOnly? until, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/alerts/away", new SetAwayRequest(until), JsonOptions, ct);
        await EnsureOk(resp, "PUT alerts away", ct);
        return (await resp.Content.ReadFromJsonAsync<AlertsInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Starts a pairing through PostAsync; its response supplies the values the poll call takes.
    /// </summary>
    public Task<StartPairingResponse> StartPairingAsync(
        StartPairingRequest req, CancellationToken ct = default) =>
        PostAsync<StartPairingRequest, StartPairingResponse>("api/pairing", req, ct);

    /// <summary>
    /// The poll secret travels in the body, not the URL. A 404 gives null, so the caller can stop
    /// polling; other failures throw.
    /// </summary>
    public async Task<PollPairingResponse?> PollPairingAsync(
        Guid pairingId, string pollSecret, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync(
            $"api/pairing/{pairingId}/poll", new PollPairingRequest(pollSecret), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null; // Lapsed, consumed, or refused.
        }
        await EnsureOk(resp, "POST pairing poll", ct);
        return await resp.Content.ReadFromJsonAsync<PollPairingResponse>(JsonOptions, ct);
    }

    /// <summary>
    /// The code is sent in the body. A 404 gives null, and other failures throw.
    /// </summary>
    public async Task<ApprovePairingResponse?> ApprovePairingAsync(string code, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync(
            "api/pairing/approve", new ApprovePairingRequest(code), JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null; // Unknown, expired, or already approved.
        }
        await EnsureOk(resp, "POST pairing approve", ct);
        return await resp.Content.ReadFromJsonAsync<ApprovePairingResponse>(JsonOptions, ct);
    }

    /// <summary>
    /// Registers a source through PostAsync, with the same failure exceptions.
    /// </summary>
    public Task<SourceInfo> RegisterSourceAsync(
        RegisterSourceRequest req, CancellationToken ct = default) =>
        PostAsync<RegisterSourceRequest, SourceInfo>("api/sources", req, ct);

    /// <summary>
    /// field and limit come first and the shared filter string follows after '&amp;'. Example:
    /// field "camera" with limit 500, page 1 and size 50 gives
    /// "api/photos/facets?field=camera&amp;limit=500&amp;page=1&amp;pageSize=50".
    /// </summary>
    public async Task<IReadOnlyList<FacetValue>> FacetsAsync(
        string field, PhotoQuery q, int limit = 500, CancellationToken ct = default)
    {
        return await _http.GetFromJsonAsync<List<FacetValue>>(
                   $"api/photos/facets?field={Uri.EscapeDataString(field)}&limit={limit}&" +
                   PhotoQueryString(q), JsonOptions, ct)
               ?? new List<FacetValue>();
    }

    /// <summary>
    /// Throws on a non-success status; an empty list stands for a JSON null body.
    /// </summary>
    public async Task<IReadOnlyList<CatalogFolders>> FoldersAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<CatalogFolders>>("api/folders", JsonOptions, ct)
        ?? new List<CatalogFolders>();

    /// <summary>
    /// The cursor is left out when since is null. The fallback page for a JSON null body echoes
    /// that same cursor and reports no more pages.
    /// </summary>
    public async Task<AiTagChangesPage> GetAiTagChangesAsync(
        string? since, int limit = 500, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<AiTagChangesPage>(
            $"api/ai-tags/changes?limit={limit}" + (since is null ? "" : "&since=" + Uri.EscapeDataString(since)),
            JsonOptions, ct)
        ?? new AiTagChangesPage(Array.Empty<AiTagChange>(), since, false);

    /// <summary>
    /// An empty list stands for a JSON null body; failures throw.
    /// </summary>
    public async Task<IReadOnlyList<SourceInfo>> ListSourcesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<SourceInfo>>("api/sources", JsonOptions, ct)
        ?? new List<SourceInfo>();

    /// <summary>
    /// The whole list is posted as one JSON array, and the results come back as a list.
    /// </summary>
    public Task<List<FileReportResult>> ReportFilesAsync(
        Guid sourceId, IReadOnlyList<FileReport> files, CancellationToken ct = default) =>
        PostAsync<IReadOnlyList<FileReport>, List<FileReportResult>>(
            $"api/sources/{sourceId}/files", files, ct);

    /// <summary>
    /// A 409 is read as a DeletionsResult like a success instead of throwing, so the caller must
    /// look inside the result to tell them apart.
    /// </summary>
    public async Task<DeletionsResult> ReportDeletionsAsync(
        Guid sourceId, DeletionsRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp =
            await _http.PostAsJsonAsync($"api/sources/{sourceId}/deletions", req, JsonOptions, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            return (await resp.Content.ReadFromJsonAsync<DeletionsResult>(JsonOptions, ct))!;
        }
        await EnsureOk(resp, "POST deletions", ct);
        return (await resp.Content.ReadFromJsonAsync<DeletionsResult>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Returns nothing; any non-success throws.
    /// </summary>
    public async Task ScanCompleteAsync(
        Guid sourceId, ScanCompleteRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp =
            await _http.PostAsJsonAsync($"api/sources/{sourceId}/scan-complete", req, JsonOptions, ct);
        await EnsureOk(resp, "POST scan-complete", ct);
    }

    /// <summary>
    /// Empty-bodied POST; any non-success throws.
    /// </summary>
    public async Task ResumeSourceAsync(Guid sourceId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync($"api/sources/{sourceId}/resume", null, ct);
        await EnsureOk(resp, "POST resume", ct);
    }

    /// <summary>
    /// Either filter may be absent. With neither, the URL ends in "tree?" with an empty query.
    /// </summary>
    public async Task<IReadOnlyList<FileAtTime>> TreeAsync(
        Guid sourceId, string? prefix, DateTimeOffset? at, CancellationToken ct = default)
    {
        var qs = new List<string>();
        if (!string.IsNullOrEmpty(prefix)) {
            qs.Add("prefix=" + Uri.EscapeDataString(prefix));
        }
        if (at is { } t) {
            // The "O" round-trip form keeps the offset. Escaping matters here: a "+05:00" offset
            // unescaped would be read as a space in a query string.
            qs.Add("at=" + Uri.EscapeDataString(t.ToString("O")));
        }
        return await _http.GetFromJsonAsync<List<FileAtTime>>(
                   $"api/sources/{sourceId}/tree?{string.Join('&', qs)}", JsonOptions, ct)
               ?? new List<FileAtTime>();
    }

    /// <summary>
    /// relPath is escaped as one value, so its slashes become %2F inside the query. As with
    /// backups, the caller owns and must dispose the returned stream.
    /// </summary>
    public async Task<Stream> DownloadFileAsync(
        Guid sourceId, string relPath, DateTimeOffset? at, CancellationToken ct = default)
    {
        string url = $"api/sources/{sourceId}/content?path={Uri.EscapeDataString(relPath)}" +
                     (at is { } t ? "&at=" + Uri.EscapeDataString(t.ToString("O")) : "");
        HttpResponseMessage resp = await _http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureOk(resp, "GET content", ct);
        return await resp.Content.ReadAsStreamAsync(ct);
    }

    /// <summary>
    /// Starts an object upload through PostAsync, which returns the initial UploadStatus.
    /// </summary>
    public Task<UploadStatus> StartObjectUploadAsync(
        StartObjectUploadRequest req, CancellationToken ct = default) =>
        PostAsync<StartObjectUploadRequest, UploadStatus>("api/objects/uploads", req, ct);

    /// <summary>
    /// Posts the items as a JSON array and returns one result list.
    /// </summary>
    public Task<List<ManifestResult>> SendManifestAsync(
        Guid catalogId, IReadOnlyList<ManifestItem> items, CancellationToken ct = default) =>
        PostAsync<IReadOnlyList<ManifestItem>, List<ManifestResult>>(
            $"api/catalogs/{catalogId}/manifest", items, ct);

    // ---- helpers ---------------------------------------------------------

    static async Task EnsureOk(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        // On success the response is left undisposed, because the caller's using or the returned
        // stream still needs it.
        if (resp.IsSuccessStatusCode) {
            return;
        }
        using var _ = resp;   // released here: the downloads keep a good response open and never dispose a failed one
        // The body is read before throwing so the exception text carries the server's explanation.
        string body = await resp.Content.ReadAsStringAsync(ct);
        // 507 Insufficient Storage is singled out and turned into QuotaExceededException, built
        // from the label and body.
        if (resp.StatusCode == System.Net.HttpStatusCode.InsufficientStorage) {
            throw QuotaExceededException.FromBody(what, body);
        }
        // The status code is passed into the exception, so callers can branch on
        // HttpRequestException.StatusCode. The message reads like "PUT chunk failed: 500 Internal
        // Server Error: <body>".
        throw new HttpRequestException(
            $"{what} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}: {body}",
            null,
            resp.StatusCode);
    }

    /// <summary>
    /// The shared path for plain JSON posts. It repeats EnsureOk's mapping inline, uses "POST "
    /// plus the URL as the label, and, unlike EnsureOk, does not dispose the response itself; the
    /// using here does that.
    /// </summary>
    async Task<TRes> PostAsync<TReq, TRes>(string url, TReq body, CancellationToken ct)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync(url, body, JsonOptions, ct);
        if (!resp.IsSuccessStatusCode) {
            string errBody = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.InsufficientStorage) {
                throw QuotaExceededException.FromBody("POST " + url, errBody);
            }
            throw new HttpRequestException(
                $"POST {url} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}: {errBody}",
                null,
                resp.StatusCode);
        }
        // The ! only declares non-null to the compiler; a JSON null body would still deserialize
        // to null.
        return (await resp.Content.ReadFromJsonAsync<TRes>(JsonOptions, ct))!;
    }

    public async Task<DiagnosticsReceipt> SendDiagnosticsAsync(
        Stream zip, string? note, CancellationToken ct = default)
    {
        // StreamContent reads zip as the body, and disposing the content at the end of the method
        // also disposes the caller's stream.
        using var content = new StreamContent(zip);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/devices/diagnostics") { Content = content };
        // A note that is empty or only whitespace sends no header. Otherwise it is trimmed, cut to
        // MaxNoteLength characters, and then percent-escaped so that any text fits in a header
        // value.
        if (!string.IsNullOrWhiteSpace(note)) {
            note = note.Trim();
            if (note.Length > DiagnosticsReceipt.MaxNoteLength) {
                note = note[..DiagnosticsReceipt.MaxNoteLength];
            }
            // Escaping comes after the cut, so the header can be longer than MaxNoteLength; "two
            // words" goes out as "two%20words".
            req.Headers.Add("X-DaldeRix-Note", Uri.EscapeDataString(note));
        }
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        await EnsureOk(resp, "POST diagnostics", ct);
        return (await resp.Content.ReadFromJsonAsync<DiagnosticsReceipt>(JsonOptions, ct))!;
    }

    /// <summary>
    /// The flag is only the header's presence, with the value "1". Turning it off removes the
    /// header from all later requests.
    /// </summary>
    public bool OfferDirectUploads
    {
        get => _http.DefaultRequestHeaders.Contains("X-DaldeRix-Direct");
        set
        {
            _http.DefaultRequestHeaders.Remove("X-DaldeRix-Direct");
            if (value) {
                _http.DefaultRequestHeaders.Add("X-DaldeRix-Direct", "1");
            }
        }
    }

    /// <summary>
    /// Asks for one part of an upload by id; failures throw.
    /// </summary>
    public async Task<DirectPartUrl> RequestDirectPartAsync(
        Guid uploadId, DirectPartRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync($"api/uploads/{uploadId}/parts", req, JsonOptions, ct);
        await EnsureOk(resp, "POST upload part", ct);
        return (await resp.Content.ReadFromJsonAsync<DirectPartUrl>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Posts the completion request for a direct upload and returns the upload's resulting status.
    /// </summary>
    public async Task<UploadStatus> CompleteDirectUploadAsync(
        Guid uploadId, DirectCompleteRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp =
            await _http.PostAsJsonAsync($"api/uploads/{uploadId}/complete", req, JsonOptions, ct);
        await EnsureOk(resp, "POST upload complete", ct);
        return (await resp.Content.ReadFromJsonAsync<UploadStatus>(JsonOptions, ct))!;
    }

    // ---- studio site (custom domain) -----

    public async Task<DomainInfo?> GetDomainAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/domain", ct);
        // Here "no domain" arrives as 204 No Content, while CheckDomainAsync gets the same case as
        // a 404.
        if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) {
            return null;
        }
        await EnsureOk(resp, "GET domain", ct);
        return await resp.Content.ReadFromJsonAsync<DomainInfo>(JsonOptions, ct)!;
    }

    /// <summary>
    /// The name may be null and is then sent as a JSON null. Failures throw.
    /// </summary>
    public async Task<DomainInfo> SetDomainAsync(string? name, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/domain", new SetDomainRequest(name), JsonOptions, ct);
        await EnsureOk(resp, "PUT domain", ct);
        return (await resp.Content.ReadFromJsonAsync<DomainInfo>(JsonOptions, ct))!;
    }

    public async Task<DomainInfo?> CheckDomainAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/domain/check", null, ct);
        // Only 404 becomes null here; other failures throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null; // No domain set.
        }
        await EnsureOk(resp, "POST domain check", ct);
        return await resp.Content.ReadFromJsonAsync<DomainInfo>(JsonOptions, ct)!;
    }

    /// <summary>
    /// A 404 counts as done, so removing a domain that is already gone does not throw.
    /// </summary>
    public async Task RemoveDomainAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync("api/domain", ct);
        if (resp.StatusCode != System.Net.HttpStatusCode.NotFound) {
            await EnsureOk(resp, "DELETE domain", ct);
        }
    }

    /// <summary>
    /// The host is escaped as one path segment. A 404 gives null, and other failures throw.
    /// </summary>
    public async Task<StudioSite?> GetStudioSiteAsync(string host, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/sites/" + Uri.EscapeDataString(host), ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET site", ct);
        return await resp.Content.ReadFromJsonAsync<StudioSite>(JsonOptions, ct);
    }

    /// <summary>
    /// Each segment is escaped on its own so the slashes still separate segments: "a b/c.jpg"
    /// becomes "a%20b/c.jpg". A success hands the open, unread response to the caller to dispose.
    /// </summary>
    public async Task<HttpResponseMessage?> GetDownloadAsync(string path, CancellationToken ct = default)
    {
        HttpResponseMessage resp = await _http.GetAsync("api/public/downloads/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)),
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode) {
            return resp;
        }
        // A failed response is disposed here because the caller only receives null.
        resp.Dispose();
        return null;
    }

    /// <summary>
    /// A null pin is sent as a JSON null; failures throw.
    /// </summary>
    public async Task<GalleryInfo> SetDownloadPinAsync(Guid galleryId, string? pin, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync($"api/galleries/{galleryId}/download-pin", new SetDownloadPinRequest(pin), JsonOptions, ct);
        await EnsureOk(resp, "PUT download pin", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Builds the same request as PublicRequest and adds the pin header only when a pin is given.
    /// </summary>
    static HttpRequestMessage PinRequest(HttpMethod method, string slug, string path, string? token, string? visitor, string? pin)
    {
        HttpRequestMessage r = PublicRequest(method, slug, path, token, visitor);
        if (!string.IsNullOrEmpty(pin)) {
            r.Headers.Add("X-DaldeRix-Gallery-Pin", pin);
        }
        return r;
    }

    /// <summary>Ask whether a PIN is right, without streaming anything.</summary>
    public async Task<PublicResult<DownloadPinResponse>> CheckDownloadPinAsync(string slug, string? token, string pin, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Post, slug, "/pin", token, null);
        req.Content = JsonContent.Create(new DownloadPinRequest(pin), options: JsonOptions);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<DownloadPinResponse>(resp, ct);
    }

    /// <summary>
    /// Returns the response whatever its status, after only the headers have been read. The caller
    /// must check the status and dispose the response.
    /// </summary>
    public async Task<HttpResponseMessage> DownloadFullAsync(string slug, string? token, string? visitor, string? pin, string uuid, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PinRequest(HttpMethod.Get, slug, "/photos/" + Uri.EscapeDataString(uuid) + "/full", token, visitor, pin);
        return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    public async Task<PublicResult<FullZipResponse>> RequestFullZipAsync(string slug, string? token, string? visitor, string? pin, FullZipRequest body, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PinRequest(HttpMethod.Post, slug, "/full-zip", token, visitor, pin);
        // The request body is serialized with the shared options; the result is decoded by
        // ReadPublic.
        req.Content = JsonContent.Create(body, options: JsonOptions);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<FullZipResponse>(resp, ct);
    }

    /// <summary>
    /// The link token travels as the query value t. Any non-success status gives null instead of
    /// throwing.
    /// </summary>
    public async Task<GalleryZipInfo?> GetGalleryZipAsync(Guid zipId, string linkToken, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync($"api/public/zips/{zipId}?t={Uri.EscapeDataString(linkToken)}", ct);
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        return await resp.Content.ReadFromJsonAsync<GalleryZipInfo>(JsonOptions, ct);
    }

    public async Task<HttpResponseMessage?> DownloadGalleryZipPartAsync(Guid zipId, int part, string linkToken, CancellationToken ct = default)
    {
        // Streams one zip part. On success the caller owns the open response; a failure is
        // disposed here and gives null.
        HttpResponseMessage resp = await _http.GetAsync($"api/public/zips/{zipId}/parts/{part}?t={Uri.EscapeDataString(linkToken)}",
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode) {
            return resp;
        }
        resp.Dispose();
        return null;
    }

    /// <summary>
    /// Throws on a non-success status; null only for a JSON null body.
    /// </summary>
    public async Task<GalleriesOverview?> GetGalleriesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<GalleriesOverview>("api/galleries", JsonOptions, ct);

    /// <summary>
    /// Creates a gallery through PostAsync and returns the new gallery's info.
    /// </summary>
    public Task<GalleryInfo> CreateGalleryAsync(CreateGalleryRequest req, CancellationToken ct = default) =>
        PostAsync<CreateGalleryRequest, GalleryInfo>("api/galleries", req, ct);

    /// <summary>
    /// Failures throw; the updated gallery comes back.
    /// </summary>
    public async Task<GalleryInfo> UpdateGalleryAsync(Guid id, UpdateGalleryRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync($"api/galleries/{id}", req, JsonOptions, ct);
        await EnsureOk(resp, "PUT gallery", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// A null password is sent as a JSON null.
    /// </summary>
    public async Task<GalleryInfo> SetGalleryPasswordAsync(Guid id, string? password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync($"api/galleries/{id}/password",
            new SetGalleryPasswordRequest(password), JsonOptions, ct);
        await EnsureOk(resp, "PUT gallery password", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Empty-bodied POST that returns the gallery info after the server's change.
    /// </summary>
    public async Task<GalleryInfo> NewGalleryLinkAsync(Guid id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync($"api/galleries/{id}/new-link", null, ct);
        await EnsureOk(resp, "POST gallery new-link", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Any non-success throws; nothing is returned on success.
    /// </summary>
    public async Task DeleteGalleryAsync(Guid id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync($"api/galleries/{id}", ct);
        await EnsureOk(resp, "DELETE gallery", ct);
    }

    /// <summary>
    /// Throws on a non-success status; a JSON null body gives null despite the list type.
    /// </summary>
    public async Task<IReadOnlyList<GalleryOwnerPhoto>> GetGalleryPhotosAsync(Guid id, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<GalleryOwnerPhoto>>($"api/galleries/{id}/photos", JsonOptions, ct);

    public async Task<GalleryActivity?> GetGalleryActivityAsync(Guid id, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<GalleryActivity>($"api/galleries/{id}/activity", JsonOptions, ct);

    /// <summary>
    /// Sends through PostAsync, so a 507 becomes a quota exception.
    /// </summary>
    public Task<SendGalleryResponse> SendGalleryAsync(Guid id, SendGalleryRequest req, CancellationToken ct = default) =>
        PostAsync<SendGalleryRequest, SendGalleryResponse>($"api/galleries/{id}/send", req, ct);

    // ---- gallery settings ------------------------------------------------

    public async Task<GalleryBrandingInfo> UpdateBrandingAsync(UpdateBrandingRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/galleries/branding", req, JsonOptions, ct);
        // Failures throw; the branding settings come back after the update.
        await EnsureOk(resp, "PUT branding", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryBrandingInfo>(JsonOptions, ct))!;
    }

    public async Task<GalleryBrandingInfo> SetLogoAsync(byte[] image, string contentType, CancellationToken ct = default)
    {
        // The image bytes go up unchanged.
        using var body = new ByteArrayContent(image);
        // contentType becomes the header as given; MediaTypeHeaderValue throws FormatException for
        // a value it cannot parse.
        body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        using HttpResponseMessage resp = await _http.PutAsync("api/galleries/branding/logo", body, ct);
        await EnsureOk(resp, "PUT logo", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryBrandingInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// DELETE on the logo, returning the branding as it stands afterwards.
    /// </summary>
    public async Task<GalleryBrandingInfo> RemoveLogoAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync("api/galleries/branding/logo", ct);
        await EnsureOk(resp, "DELETE logo", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryBrandingInfo>(JsonOptions, ct))!;
    }

    // ---- visitor side ----------------------------------------------------

    public async Task<PublicGallery?> GetPublicGalleryAsync(string slug, string? token, CancellationToken ct = default)
    {
        // Built by hand instead of through PublicRequest, so this call never sends a visitor
        // header.
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/public/galleries/" + Uri.EscapeDataString(slug));
        // The gallery token header is added only when a token is given.
        if (!string.IsNullOrEmpty(token)) {
            req.Headers.Add("X-DaldeRix-Gallery-Token", token);
        }
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        // A 404 gives null; other failures throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET public gallery", ct);
        return await resp.Content.ReadFromJsonAsync<PublicGallery>(JsonOptions, ct);
    }

    public async Task<string?> UnlockGalleryAsync(string slug, string password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync(
            "api/public/galleries/" + Uri.EscapeDataString(slug) + "/unlock",
            new UnlockGalleryRequest(password), JsonOptions, ct);
        // Both a wrong password (401) and an unknown gallery (404) give null, so the caller cannot
        // tell them apart.
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "POST unlock gallery", ct);
        // Returns only the Token field of the response.
        return (await resp.Content.ReadFromJsonAsync<UnlockGalleryResponse>(JsonOptions, ct))!.Token;
    }

    /// <summary>
    /// The size is sent as its enum name, and download=true is added only when asked. Any
    /// non-success gives null, and a success buffers the whole image in memory.
    /// </summary>
    public async Task<byte[]?> GetPublicGalleryImageAsync(string slug, string uuid, GalleryImageSize size,
        string? token, bool download = false, CancellationToken ct = default, string? visitor = null)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Get, slug,
            $"/photos/{Uri.EscapeDataString(uuid)}?size={size}" + (download ? "&download=true" : ""), token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Joins the fixed prefix, the escaped slug and path, which the caller has already escaped and
    /// which may carry a query. Example: slug "summer wedding" and path "/view" give
    /// "api/public/galleries/summer%20wedding/view". The caller must dispose the returned request.
    /// </summary>
    static HttpRequestMessage PublicRequest(
        HttpMethod method, string slug, string path, string? token, string? visitor)
    {
        var req = new HttpRequestMessage(method, "api/public/galleries/" + Uri.EscapeDataString(slug) + path);
        // Each header is added only for a non-empty value, so null and "" behave the same.
        if (!string.IsNullOrEmpty(token)) {
            req.Headers.Add("X-DaldeRix-Gallery-Token", token);
        }
        if (!string.IsNullOrEmpty(visitor)) {
            req.Headers.Add("X-DaldeRix-Gallery-Visitor", visitor);
        }
        return req;
    }

    /// <summary>
    /// The status is never checked; only transport errors or cancellation throw.
    /// </summary>
    public async Task RecordGalleryViewAsync(string slug, string? token, string? visitor, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Post, slug, "/view", token, visitor);
        using HttpResponseMessage _ = await _http.SendAsync(req, ct);
    }

    /// <summary>
    /// Sends no visitor header. A 404 gives null, and other failures throw.
    /// </summary>
    public async Task<GalleryVisitorResponse?> StartGalleryVisitorAsync(
        string slug, string? token, GalleryVisitorRequest body, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Post, slug, "/visitor", token, null);
        req.Content = JsonContent.Create(body, options: JsonOptions);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "POST gallery visitor", ct);
        return await resp.Content.ReadFromJsonAsync<GalleryVisitorResponse>(JsonOptions, ct);
    }

    /// <summary>
    /// Any non-success status gives null instead of throwing.
    /// </summary>
    public async Task<GalleryVisitorResponse?> GetGalleryFavoritesAsync(
        string slug, string? token, string? visitor, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Get, slug, "/favorites", token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        return await resp.Content.ReadFromJsonAsync<GalleryVisitorResponse>(JsonOptions, ct);
    }

    /// <summary>
    /// PUT adds the favorite and DELETE removes it. The result is only whether the status was 2xx.
    /// </summary>
    public async Task<bool> SetGalleryFavoriteAsync(
        string slug, string? token, string? visitor, string uuid, bool favorite,
        CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(
            favorite ? HttpMethod.Put : HttpMethod.Delete,
            slug, "/favorites/" + Uri.EscapeDataString(uuid), token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>The server builds the whole zip; null on any failure.</summary>
    public async Task<HttpResponseMessage?> DownloadGalleryZipAsync(
        string slug, string? token, string? visitor, bool favorites, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(
            HttpMethod.Get, slug, "/download-all" + (favorites ? "?favorites=true" : ""), token, visitor);
        // Headers-only completion, so the archive is streamed. On success the caller owns and must
        // dispose the response.
        HttpResponseMessage resp =
            await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode) {
            return resp;
        }
        resp.Dispose();
        return null;
    }

    /// <summary>
    /// Buffers the logo. When the response has no Content-Type, image/png is assumed.
    /// </summary>
    public async Task<(byte[] Bytes, string ContentType)?> GetPublicGalleryLogoAsync(string slug, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/galleries/" + Uri.EscapeDataString(slug) + "/logo", ct);
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // MediaType drops any parameters, such as a charset.
        string contentType = resp.Content.Headers.ContentType?.MediaType ?? "image/png";
        return (bytes, contentType);
    }

    /// <summary>
    /// The owner-side twin of the public logo call, with the same image/png fallback; failures give
    /// null.
    /// </summary>
    public async Task<(byte[] Bytes, string ContentType)?> GetLogoAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/galleries/branding/logo", ct);
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        string contentType = resp.Content.Headers.ContentType?.MediaType ?? "image/png";
        return (bytes, contentType);
    }

    // ---- visitor picks ---------------------------------------------------

    /// <summary>A public gallery call, as a result rather than an exception: failures carry the status and the server's error text.</summary>
    public sealed record PublicResult<T>(System.Net.HttpStatusCode Status, T? Value, string? Error)
    {
        /// <summary>
        /// Ok covers 200 through 299. A 204 is therefore Ok even though Value is default.
        /// </summary>
        public bool Ok => (int)Status is >= 200 and < 300;
    }

    /// <summary>
    /// Turns a response into a PublicResult and never throws for an HTTP status. Only the body
    /// reads can throw.
    /// </summary>
    static async Task<PublicResult<T>> ReadPublic<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) {
            // A 204 skips reading the body, since an empty body cannot deserialize to T.
            return new(resp.StatusCode, resp.StatusCode == System.Net.HttpStatusCode.NoContent ? default : await resp.Content.ReadFromJsonAsync<T>(JsonOptions, ct), null);
        }
        string? error = null;
        try {
            string body = await resp.Content.ReadAsStringAsync(ct);
            // A string, or an object with an error field.
            if (body.StartsWith('{')) {
                // Object bodies give the "error" property when it is present, and null when it is
                // absent.
                error = System.Text.Json.JsonDocument.Parse(body).RootElement.TryGetProperty("error", out var e)
                    ? e.GetString()
                    : null;
            } else if (body.StartsWith('"')) {
                // A JSON string body is unquoted and unescaped, so "\"Wrong PIN\"" becomes Wrong
                // PIN.
                error = JsonSerializer.Deserialize<string>(body);
            }
        } catch (JsonException) {
            // A non-JSON error body: the status alone is the answer.
        }
        // Error stays null for an empty body, plain text, or an object without "error".
        return new(resp.StatusCode, default, error);
    }

    /// <summary>
    /// Uses the same route as SetGalleryFavoriteAsync but reports a PublicResult. The list id is
    /// added as "?list=" plus the Guid only when given.
    /// </summary>
    public async Task<PublicResult<object>> SetGalleryPickAsync(
        string slug, string? token, string? visitor, string uuid, bool pick, Guid? list, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(
            pick ? HttpMethod.Put : HttpMethod.Delete,
            slug, "/favorites/" + Uri.EscapeDataString(uuid) + (list is { } l ? "?list=" + l : ""), token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<object>(resp, ct);
    }

    /// <summary>
    /// The list id is a Guid, so it goes into the path without escaping.
    /// </summary>
    public async Task<PublicResult<GalleryVisitorResponse>> SendGalleryListAsync(
        string slug, string? token, string? visitor, Guid list, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Post, slug, $"/lists/{list}/send", token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<GalleryVisitorResponse>(resp, ct);
    }

    /// <summary>
    /// The comments come back in a PublicResult, so failures are values and not exceptions.
    /// </summary>
    public async Task<PublicResult<List<GalleryCommentInfo>>> GetGalleryCommentsAsync(
        string slug, string? token, string? visitor, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Get, slug, "/comments", token, visitor);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<List<GalleryCommentInfo>>(resp, ct);
    }

    /// <summary>
    /// The uuid is escaped into the path, and the text goes in the JSON body.
    /// </summary>
    public async Task<PublicResult<List<GalleryCommentInfo>>> AddGalleryCommentAsync(
        string slug, string? token, string? visitor, string uuid, string text, CancellationToken ct = default)
    {
        using HttpRequestMessage req = PublicRequest(HttpMethod.Post, slug, "/comments/" + Uri.EscapeDataString(uuid), token, visitor);
        req.Content = JsonContent.Create(new AddCommentRequest(text), options: JsonOptions);
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        return await ReadPublic<List<GalleryCommentInfo>>(resp, ct);
    }

    // ---- gallery owner side: selection lists, comment replies, picks feed ----------------

    public async Task<GalleryInfo> SetGalleryListsAsync(Guid id, SetGalleryListsRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync($"api/galleries/{id}/lists", req, JsonOptions, ct);
        // Failures throw; the gallery comes back with its lists.
        await EnsureOk(resp, "PUT gallery lists", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    /// <summary>
    /// Throws on a non-success status.
    /// </summary>
    public async Task<GallerySelections> GetGallerySelectionsAsync(Guid id, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<GallerySelections>($"api/galleries/{id}/selections", JsonOptions, ct);

    /// <summary>
    /// Reopens one visitor's list, then returns the refreshed selections.
    /// </summary>
    public async Task<GallerySelections> ReopenGallerySelectionAsync(Guid id, Guid visitorId, Guid listId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync($"api/galleries/{id}/selections/{visitorId}/{listId}/reopen", null, ct);
        await EnsureOk(resp, "POST reopen selection", ct);
        return (await resp.Content.ReadFromJsonAsync<GallerySelections>(JsonOptions, ct))!;
    }

    /// <summary>
    /// The reply goes in the body, keyed in the path by visitor and escaped uuid.
    /// </summary>
    public async Task<GallerySelections> ReplyToGalleryCommentAsync(Guid id, Guid visitorId, string uuid, string text, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync($"api/galleries/{id}/comments/{visitorId}/{Uri.EscapeDataString(uuid)}", new AddCommentRequest(text), JsonOptions, ct);
        await EnsureOk(resp, "POST comment reply", ct);
        return (await resp.Content.ReadFromJsonAsync<GallerySelections>(JsonOptions, ct))!;
    }

    /// <summary>Poll with the previous page's cursor until <see cref="GalleryPickChangesPage.More"/> is false. </summary>
    public async Task<GalleryPickChangesPage> GetGalleryPickChangesAsync(string? since, int? limit = null, CancellationToken ct = default)
    {
        // Each parameter is added only when given.
        var qs = new List<string>();
        if (since is not null) {
            qs.Add("since=" + Uri.EscapeDataString(since));
        }
        if (limit is { } n) {
            qs.Add("limit=" + n);
        }
        // With no parameters the path has no '?' at all, for example "api/gallery-picks/changes";
        // with both it becomes "...changes?since=<escaped>&limit=<n>".
        string path = "api/gallery-picks/changes" + (qs.Count > 0 ? "?" + string.Join('&', qs) : "");
        using HttpResponseMessage resp = await _http.GetAsync(path, ct);
        await EnsureOk(resp, "GET gallery-picks changes", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryPickChangesPage>(JsonOptions, ct))!;
    }

    public async Task<bool> ReportGalleryPicksAppliedAsync(GalleryPicksAppliedRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/gallery-picks/applied", req, JsonOptions, ct);
        // A 409 gives false; other failures throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) {
            return false;
        }
        await EnsureOk(resp, "POST gallery-picks applied", ct);
        return true;
    }

    // ---- notifications --------------------------------------------

    public async Task<NotificationSettings> GetNotificationSettingsAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/notifications/settings", ct);
        // Failures throw; the settings always come back on success.
        await EnsureOk(resp, "GET notification settings", ct);
        return (await resp.Content.ReadFromJsonAsync<NotificationSettings>(JsonOptions, ct))!;
    }

    public async Task<NotificationSettings> SaveNotificationSettingsAsync(SaveNotificationSettingsRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/notifications/settings", req, JsonOptions, ct);
        // The saved settings come back as the server now holds them.
        await EnsureOk(resp, "PUT notification settings", ct);
        return (await resp.Content.ReadFromJsonAsync<NotificationSettings>(JsonOptions, ct))!;
    }

    public async Task<OptOutInfo?> GetOptOutAsync(string token, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/optout/" + Uri.EscapeDataString(token), ct);
        // The token is escaped into the path. A 404 gives null.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET opt-out", ct);
        return await resp.Content.ReadFromJsonAsync<OptOutInfo>(JsonOptions, ct);
    }

    public async Task<bool> OptOutAsync(string token, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/public/optout/" + Uri.EscapeDataString(token), null, ct);
        // Returns true on success and false on 404; anything else throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return false;
        }
        await EnsureOk(resp, "POST opt-out", ct);
        return true;
    }

    /// <summary>Cancel the pending scheduled send of a gallery at the given time.</summary>
    public async Task<GalleryInfo?> CancelScheduledSendAsync(Guid galleryId, DateTimeOffset at, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync($"api/galleries/{galleryId}/scheduled?at={Uri.EscapeDataString(at.ToString("O"))}", ct);
        // The time is written in round-trip form and escaped, so the "+" of an offset survives. A
        // 404 gives null.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "DELETE scheduled send", ct);
        return await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct);
    }

    // ---- ops console (operator only; null on HTTP 403) --------------------

    public async Task<OpsOverview?> GetOpsOverviewAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/ops/overview", ct);
        // Only 403 gives null; a 401 or any other failure still throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) {
            return null;
        }
        await EnsureOk(resp, "GET ops overview", ct);
        return await resp.Content.ReadFromJsonAsync<OpsOverview>(JsonOptions, ct);
    }

    /// <summary>Invite a beta requester: null on success, or on HTTP 400 the server's reason to display. </summary>
    public async Task<string?> OpsInviteAsync(Guid betaRequestId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/ops/invites", new CreateSignupInviteRequest("", betaRequestId, null), JsonOptions, ct);
        // Success returns null, so a null result means the invite went through.
        if (resp.IsSuccessStatusCode) {
            return null;
        }
        // The server's wording is display copy.
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            // Only the quotes are trimmed here, not the surrounding whitespace.
            return (await resp.Content.ReadAsStringAsync(ct)).Trim('"');
        }
        await EnsureOk(resp, "POST ops invite", ct);
        return null;
    }

    /// <summary>Withdraw a signup invite; false if the server refuses. </summary>
    public async Task<bool> OpsWithdrawInviteAsync(Guid inviteId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync($"api/ops/invites/{inviteId}/withdraw", null, ct);
        // Every non-success status, including auth failures, becomes false.
        return resp.IsSuccessStatusCode;
    }

    public async Task OpsCheckNowAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/ops/check", null, ct);
        // Any non-success throws.
        await EnsureOk(resp, "POST ops check", ct);
    }

    // ---- selling -------------

    public async Task<SellerInfo?> GetSellerAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<SellerInfo>("api/selling", JsonOptions, ct);

    /// <summary>
    /// Returns only the Url of the response; any non-success throws.
    /// </summary>
    public async Task<string?> ConnectStripeAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/selling/connect", null, ct);
        await EnsureOk(resp, "POST selling connect", ct);
        return (await resp.Content.ReadFromJsonAsync<ConnectStripeResponse>(JsonOptions, ct))!.Url;
    }

    /// <summary>
    /// Failures throw; the seller info comes back after the change.
    /// </summary>
    public async Task<SellerInfo> SetSellerSettingsAsync(SellerSettingsRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync("api/selling/settings", req, JsonOptions, ct);
        await EnsureOk(resp, "PUT selling settings", ct);
        return (await resp.Content.ReadFromJsonAsync<SellerInfo>(JsonOptions, ct))!;
    }

    // ---- price lists ----------------------

    public async Task<IReadOnlyList<PriceListInfo>?> GetPriceListsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<PriceListInfo>>("api/price-lists", JsonOptions, ct);

    /// <summary>
    /// A given id sends PUT to update that list; a null id sends POST to create one. Both paths
    /// share the same error label.
    /// </summary>
    public async Task<PriceListInfo> SavePriceListAsync(Guid? id, SavePriceListRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = id is { } listId
            ? await _http.PutAsJsonAsync($"api/price-lists/{listId}", req, JsonOptions, ct)
            : await _http.PostAsJsonAsync("api/price-lists", req, JsonOptions, ct);
        await EnsureOk(resp, "save price list", ct);
        return (await resp.Content.ReadFromJsonAsync<PriceListInfo>(JsonOptions, ct))!;
    }

    public async Task DeletePriceListAsync(Guid id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.DeleteAsync($"api/price-lists/{id}", ct);
        // Any non-success throws.
        await EnsureOk(resp, "DELETE price list", ct);
    }

    public async Task<GalleryInfo> SetGalleryStoreAsync(Guid galleryId, SetGalleryStoreRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PutAsJsonAsync($"api/galleries/{galleryId}/store", req, JsonOptions, ct);
        // Failures throw; the gallery info comes back after the change.
        await EnsureOk(resp, "PUT gallery store", ct);
        return (await resp.Content.ReadFromJsonAsync<GalleryInfo>(JsonOptions, ct))!;
    }

    // ---- orders -------------------------------------------------

    /// <summary>Every order (<paramref name="all"/> true), or only the default subset. </summary>
    public async Task<IReadOnlyList<OrderInfo>?> GetOrdersAsync(bool all = false, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<OrderInfo>>("api/orders" + (all ? "?all=true" : ""), JsonOptions, ct);

    /// <summary>
    /// A 404 gives null; other failures throw.
    /// </summary>
    public async Task<OrderInfo?> GetOrderAsync(Guid id, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync($"api/orders/{id}", ct);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET order", ct);
        return await resp.Content.ReadFromJsonAsync<OrderInfo>(JsonOptions, ct);
    }

    public async Task<OrderInfo> ShipOrderAsync(Guid id, ShipOrderRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync($"api/orders/{id}/ship", req, JsonOptions, ct);
        // Failures throw; the order comes back after the update.
        await EnsureOk(resp, "POST order ship", ct);
        return (await resp.Content.ReadFromJsonAsync<OrderInfo>(JsonOptions, ct))!;
    }

    // ---- the store fronts -----------

    /// <summary>The visitor's checkout start — a public gallery route authorized by the link token. </summary>
    public async Task<PublicResult<CheckoutStartResponse>> StartCheckoutAsync(string slug, string? token, CheckoutStartRequest req, CancellationToken ct = default)
    {
        using HttpRequestMessage r = PublicRequest(HttpMethod.Post, slug, "/checkout", token, null);
        // The checkout request goes in the JSON body, and no visitor header is sent.
        r.Content = JsonContent.Create(req, options: JsonOptions);
        using HttpResponseMessage resp = await _http.SendAsync(r, ct);
        return await ReadPublic<CheckoutStartResponse>(resp, ct);
    }

    public async Task<OrderInfo?> GetPublicOrderAsync(string orderToken, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/orders/" + Uri.EscapeDataString(orderToken), ct);
        // Any non-success status, not just 404, gives null.
        if (!resp.IsSuccessStatusCode) {
            return null; // a dead link is a page state, not an exception
        }
        return await resp.Content.ReadFromJsonAsync<OrderInfo>(JsonOptions, ct);
    }

    /// <summary>The item's file as bytes plus the server's filename from Content-Disposition; null on failure. </summary>
    public async Task<(byte[] Bytes, string Name)?> DownloadOrderItemAsync(string orderToken, long itemId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync($"api/public/orders/{Uri.EscapeDataString(orderToken)}/items/{itemId}/download", ct);
        // Any non-success gives null.
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        // FileNameStar, the encoded form that arrives already decoded, wins. Next comes FileName
        // with its quotes trimmed, and last "photo.jpg". Example: the header attachment;
        // filename="a.jpg" gives a.jpg. The whole file is buffered.
        string name = resp.Content.Headers.ContentDisposition?.FileNameStar ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "photo.jpg";
        return (await resp.Content.ReadAsByteArrayAsync(ct), name);
    }

    // ---- the development checkout stand-in ----

    public async Task<FakeCheckoutSession?> GetFakeCheckoutAsync(string sessionId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/dev/stripe/sessions/" + Uri.EscapeDataString(sessionId), ct);
        // Any non-success gives null.
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        return await resp.Content.ReadFromJsonAsync<FakeCheckoutSession>(JsonOptions, ct);
    }

    /// <summary>The "Pay now" button: returns the URL the server answers with, or null on failure. </summary>
    public async Task<string?> PayFakeCheckoutAsync(string sessionId, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsync("api/dev/stripe/sessions/" + Uri.EscapeDataString(sessionId) + "/pay", null, ct);
        // Any non-success gives null, and so does a JSON null body, because of the ?.Url.
        if (!resp.IsSuccessStatusCode) {
            return null;
        }
        return (await resp.Content.ReadFromJsonAsync<FakeCheckoutPaid>(JsonOptions, ct))?.Url;
    }

    // ---- join links ----

    public async Task<JoinPreview?> GetJoinAsync(string code, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/join/" + Uri.EscapeDataString(code), ct);
        // A 404 gives null; other failures throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET join", ct);
        return await resp.Content.ReadFromJsonAsync<JoinPreview>(JsonOptions, ct);
    }

    public async Task<(WebSessionInfo? Session, string? Error)> JoinAsync(JoinRequest req, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/public/join", req, JsonOptions, ct);
        // A 404 gives (null, null), which separates a dead code from a refusal, since a refusal
        // always carries text.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return (null, null);
        }
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            // The server's refusal strings, shown verbatim.
            string body = await resp.Content.ReadAsStringAsync(ct);
            try {
                // A JSON string body gives its text, and a JSON null falls back to the fixed
                // message.
                return (null, JsonSerializer.Deserialize<string>(body) ?? "Something's missing.");
            } catch (JsonException) {
                // A body that is not a JSON string, including a JSON object, is shown exactly as
                // it came.
                return (null, body);
            }
        }
        // Only 2xx gets past this line, so a session paired with a null error means success.
        await EnsureOk(resp, "POST join", ct);
        var session = await resp.Content.ReadFromJsonAsync<WebSessionInfo>(JsonOptions, ct);
        return (session, null);
    }

    // ---- account team (owner/member) ------------------

    public async Task<TeamInfo> GetTeamAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/team", ct);
        // Failures throw; the team info always comes back on success.
        await EnsureOk(resp, "GET team", ct);
        return (await resp.Content.ReadFromJsonAsync<TeamInfo>(JsonOptions, ct))!;
    }

    /// <summary>Shared error decoding for the team calls: null on success, otherwise the message to show. </summary>
    async Task<string?> TeamChange(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        // This method takes ownership of the response, which is why the team calls below pass it
        // in straight from the send without a using of their own.
        using (resp) {
            if (resp.IsSuccessStatusCode) {
                return null;
            }
            // 404 and 403 get fixed wording without reading the body.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
                return "That person or invitation isn't on the team any more.";
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) {
                return "Only the account's Owner can change the team.";
            }
            string body = await resp.Content.ReadAsStringAsync(ct);
            try {
                using JsonDocument doc = JsonDocument.Parse(body);
                // An object with a string "error" gives that text, for example {"error":"Already
                // invited"} gives Already invited.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out JsonElement e)
                    && e.GetString() is { } msg) {
                    return msg;
                }
                // A bare JSON string body is shown as it is.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String) {
                    return doc.RootElement.GetString();
                }
            } catch (JsonException) {
            }
            // A body that is not JSON, or has neither shape, falls through to EnsureOk, which
            // throws with the status and body.
            await EnsureOk(resp, what, ct);
            return null;
        }
    }

    /// <summary>
    /// The response goes straight into TeamChange, which disposes it and turns it into null or a
    /// message.
    /// </summary>
    public async Task<string?> InviteAsync(string email, TeamRole role, CancellationToken ct = default) =>
        await TeamChange(await _http.PostAsJsonAsync("api/team/invites", new InviteRequest(email, role), JsonOptions, ct), "POST invite", ct);

    /// <summary>
    /// Revokes by invite id; the result follows the same rule: null on success, or the text to
    /// show.
    /// </summary>
    public async Task<string?> RevokeInviteAsync(Guid id, CancellationToken ct = default) =>
        await TeamChange(await _http.DeleteAsync($"api/team/invites/{id}", ct), "DELETE invite", ct);


    /// <summary>
    /// The new role is sent in the body; the result is decoded by TeamChange.
    /// </summary>
    public async Task<string?> SetTeamRoleAsync(Guid userId, TeamRole role, CancellationToken ct = default) =>
        await TeamChange(await _http.PutAsJsonAsync($"api/team/members/{userId}/role", new SetRoleRequest(role), JsonOptions, ct), "PUT role", ct);


    /// <summary>
    /// Removes a member by user id, with the same null-or-message result.
    /// </summary>
    public async Task<string?> RemoveTeamMemberAsync(Guid userId, CancellationToken ct = default) =>
        await TeamChange(await _http.DeleteAsync($"api/team/members/{userId}", ct), "DELETE member", ct);


    /// <summary>
    /// Sends the password with the target user id. A refused transfer comes back as a message, not
    /// an exception.
    /// </summary>
    public async Task<string?> TransferOwnershipAsync(Guid userId, string password, CancellationToken ct = default) =>
        await TeamChange(await _http.PostAsJsonAsync("api/team/transfer", new TransferOwnershipRequest(userId, password), JsonOptions, ct), "POST transfer", ct);

    /// <summary>The account activity log; page back with <paramref name="before"/> set to the oldest loaded id. </summary>
    public async Task<AuditPage> GetAuditAsync(long? before = null, int limit = 100, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync($"api/audit?limit={limit}" + (before is { } b ? $"&before={b}" : ""), ct);
        // Example: before null gives "api/audit?limit=100"; before 812 gives
        // "api/audit?limit=100&before=812". Failures throw.
        await EnsureOk(resp, "GET audit", ct);
        return (await resp.Content.ReadFromJsonAsync<AuditPage>(JsonOptions, ct))!;
    }

    // The invite page and its public accept (HTTP 404 for a bad link, HTTP 400 with the phrase for a refused password).

    public async Task<InvitePreview?> GetInviteAsync(string token, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.GetAsync("api/public/invites/" + Uri.EscapeDataString(token), ct);
        // A 404 gives null; other failures throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        await EnsureOk(resp, "GET invite", ct);
        return await resp.Content.ReadFromJsonAsync<InvitePreview>(JsonOptions, ct);
    }

    /// <returns>An empty string on success, null for a bad link, the phrase to show otherwise.</returns>
    public async Task<string?> AcceptInviteAsync(string token, string password, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await _http.PostAsJsonAsync("api/public/invites/accept", new AcceptInviteRequest(token, password), JsonOptions, ct);
        // A 404 gives null, which is kept apart from the empty string returned on success.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        // The refusal text is a JSON string when it parses. A JSON null gets the fallback message.
        if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest) {
            string body = await resp.Content.ReadAsStringAsync(ct);
            try {
                return JsonSerializer.Deserialize<string>(body) ?? "That password can't be used.";
            } catch (JsonException) {
                // A non-JSON failure body shows as it arrived.
                return body;
            }
        }
        // Any other failure throws; after that, "" marks success.
        await EnsureOk(resp, "POST accept invite", ct);
        return "";
    }

    /// <summary>
    /// Every call in the class serializes and deserializes through this one instance. Once it has
    /// been used, System.Text.Json no longer lets the options be changed, so converters belong in
    /// CreateJsonOptions.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
}
