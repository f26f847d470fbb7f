using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace com.dalderix.Core;

/// <summary>Whether an email has opted out of a studio's gallery.</summary>
public sealed record OptOutInfo(string GalleryTitle, string StudioName, string Email, bool OptedOut);

/// <summary>
/// All routes are relative paths, so the HttpClient must have a BaseAddress. Every request carries
/// the operator key that the constructor sets.
/// </summary>
public sealed class OperatorClient
{
    private readonly HttpClient _http;

    public OperatorClient(HttpClient http, string operatorKey)
    {
        _http = http;
        // Remove first so that building a second client on the same HttpClient replaces the key
        // instead of sending two values. Add appends to an existing header. This changes the
        // header for every request made through that HttpClient.
        _http.DefaultRequestHeaders.Remove("X-DaldeRix-Operator-Key");
        _http.DefaultRequestHeaders.Add("X-DaldeRix-Operator-Key", operatorKey);
    }

    /// <summary>The database schema as the server reports it.</summary>
    public async Task<SchemaInfo> SchemaAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<SchemaInfo>("api/operator/schema", DaldeRixApiClient.JsonOptions, ct)
        ?? throw new InvalidOperationException("Empty schema response");

    /// <summary>
    /// A JSON null body gives an empty list. A non-success status throws from GetFromJsonAsync, as
    /// in the other list calls.
    /// </summary>
    public async Task<List<AccountInfo>> ListAccountsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<AccountInfo>>("api/operator/accounts", DaldeRixApiClient.JsonOptions, ct) ?? [];

    /// <summary>A blank studio a newly signed-up user can CREATE into, then attach to.</summary>
    public Task<AccountInfo> CreateAccountAsync(string name, CancellationToken ct = default) =>
        Post<CreateAccountRequest, AccountInfo>("api/operator/accounts", new CreateAccountRequest(name), ct);

    /// <summary>Hold an account's uploads (paused studio), or resume them.</summary>
    public Task<AccountInfo> SetHoldUploadsAsync(Guid account, bool hold, CancellationToken ct = default) =>
        Post<HoldUploadsRequest, AccountInfo>($"api/operator/accounts/{account}/hold-uploads",
            new HoldUploadsRequest(hold), ct);

    /// <summary>
    /// The device is registered under the given account. A rejected request throws through Post
    /// along with the server's error text.
    /// </summary>
    public Task<RegisterDeviceResponse> ProvisionDeviceAsync(Guid account, ProvisionDeviceRequest req, CancellationToken ct = default) =>
        Post<ProvisionDeviceRequest, RegisterDeviceResponse>($"api/operator/accounts/{account}/devices", req, ct);

    /// <summary>
    /// The report comes from the server. A failed import throws through Post rather than returning
    /// a partial report.
    /// </summary>
    public Task<SeedImportReport> SeedImportAsync(Guid account, SeedImportRequest req, CancellationToken ct = default) =>
        Post<SeedImportRequest, SeedImportReport>($"api/operator/accounts/{account}/seed-import", req, ct);

    public Task<UserInfo> AddUserAsync(Guid account, string email, CancellationToken ct = default) =>
        Post<AddUserRequest, UserInfo>($"api/operator/accounts/{account}/users", new AddUserRequest(email), ct);

    /// <summary>Every user an operator knows by email. An older server without this route throws
    /// from the HTTP layer.</summary>
    public async Task<List<UserInfo>> ListUsersAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<UserInfo>>("api/operator/users", DaldeRixApiClient.JsonOptions, ct) ?? [];

    /// <summary>Flip an existing user's signup email-code capability.</summary>
    public Task<UserInfo> SetUserEmailCodeAsync(string email, bool on, CancellationToken ct = default) =>
        Post<OperatorEmailCodeRequest, UserInfo>("api/operator/users/email-code",
            new OperatorEmailCodeRequest(email, on), ct);

    /// <summary>Waitlist signups.</summary>
    public async Task<List<BetaRequestInfo>> ListBetaRequestsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<BetaRequestInfo>>(
            "api/operator/beta-requests", DaldeRixApiClient.JsonOptions, ct) ?? [];

    /// <summary>Invite a signup.</summary>
    public Task<SignupInviteInfo> InviteAsync(CreateSignupInviteRequest req, CancellationToken ct = default) =>
        Post<CreateSignupInviteRequest, SignupInviteInfo>("api/operator/invites", req, ct);

    /// <summary>Set (<c>bytes</c>) or clear (<c>null</c>) an account's optional storage quota.
    /// Returns the account's footprint.</summary>
    public Task<StorageInfo> SetQuotaAsync(Guid account, long? quotaBytes, CancellationToken ct = default) =>
        Post<SetQuotaRequest, StorageInfo>($"api/operator/accounts/{account}/quota",
            new SetQuotaRequest(quotaBytes), ct);

    /// <summary>Soft-delete an account; a non-success status throws with that status code.</summary>
    public async Task<AccountDeletionInfo> DeleteAccountAsync(Guid account, CancellationToken ct = default)
    {
        // The POST sends no body. Unlike Post, the error message here omits the response body.
        using var resp = await _http.PostAsync($"api/operator/accounts/{account}/delete", null, ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException(
            $"delete account: {(int)resp.StatusCode}", null, resp.StatusCode);
        return await resp.Content.ReadFromJsonAsync<AccountDeletionInfo>(DaldeRixApiClient.JsonOptions, ct);
    }

    /// <summary>Undelete an account. False when the server did not accept it.</summary>
    public async Task<bool> UndeleteAccountAsync(Guid account, CancellationToken ct = default)
    {
        // Any non-success status gives false rather than an exception. Cancellation and transport
        // failures still throw.
        using var resp = await _http.PostAsync($"api/operator/accounts/{account}/undelete", null, ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>Metadata of captured error diagnostics (optionally one account's).</summary>
    public async Task<List<DiagnosticsInfo>> ListDiagnosticsAsync(Guid? account = null, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<DiagnosticsInfo>>(
            "api/operator/diagnostics" + (account is { } a ? $"?account={a}" : ""),
            DaldeRixApiClient.JsonOptions, ct) ?? [];

    /// <summary>The raw captured blob by id, or null when the request does not succeed.</summary>
    public async Task<byte[]?> GetDiagnosticsAsync(Guid id, CancellationToken ct = default)
    {
        // A not-found id and a server error both give null, so the caller can't tell them apart.
        using var resp = await _http.GetAsync($"api/operator/diagnostics/{id}", ct);
        return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct) : null;
    }

    /// <summary>Every sent signup invite.</summary>
    public async Task<List<SignupInviteInfo>> ListInvitesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<SignupInviteInfo>>(
            "api/operator/invites", DaldeRixApiClient.JsonOptions, ct) ?? [];

    /// <summary>Withdraw an invite; false when the server refuses.</summary>
    public async Task<bool> WithdrawInviteAsync(Guid id, CancellationToken ct = default)
    {
        // Uses DELETE, not POST. A refused withdrawal is reported as false, not thrown.
        using var resp = await _http.DeleteAsync($"api/operator/invites/{id}", ct);
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Any non-success status throws an HttpRequestException. Its message holds the URL, the
    /// numeric status and the raw response body, and its StatusCode is set. On success the body is
    /// read with the shared API JSON options.
    /// </summary>
    private async Task<TRes> Post<TReq, TRes>(string url, TReq body, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(url, body, DaldeRixApiClient.JsonOptions, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"POST {url}: {(int)resp.StatusCode} {await resp.Content.ReadAsStringAsync(ct)}",
                null, resp.StatusCode);
        return await resp.Content.ReadFromJsonAsync<TRes>(DaldeRixApiClient.JsonOptions, ct);
    }
}

/// <summary>An operator alert's current state.</summary>
public sealed record OpsAlertInfo(
    string Key, string Message, DateTimeOffset FirstSeenAt, DateTimeOffset? ResolvedAt, int Reminders);

/// <summary>One storage heartbeat; <c>FreePercent</c> may be null.</summary>
public sealed record OpsHeartbeatInfo(string Name, string Kind, DateTimeOffset At, double? FreePercent, string Detail);

/// <summary>Service counters.</summary>
public sealed record OpsNumbers(
    long UploadsLastHour, long UploadsFailedLastHour, long ApiLast10Min, long ApiErrorsLast10Min);
