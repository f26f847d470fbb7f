/*
 * Immutable request and response records for registering devices and catalogs and for a code-based
 * pairing exchange; they hold data only and do no validation.
 */
namespace com.dalderix.Core;

public sealed record RegisterDeviceRequest(string DeviceName, string Platform, string AgentVersion);
public sealed record RegisterDeviceResponse(Guid DeviceId, string DeviceKey);

public sealed record RegisterCatalogRequest(string LocalCatalogId, string DisplayName, string CatalogPath, string LightroomVersion);
public sealed record RegisterCatalogResponse(Guid CatalogId);

public sealed record StartPairingRequest(string DeviceName, string Platform, string AgentVersion);
public sealed record StartPairingResponse(Guid PairingId, string Code, string PollSecret, DateTimeOffset ExpiresAt, string ConnectUrl);
public sealed record PollPairingRequest(string PollSecret);
/// <summary>
/// Device is nullable and reuses the RegisterDeviceResponse shape, so a poll can return the same
/// DeviceId and DeviceKey pair that direct registration does.
/// </summary>
public sealed record PollPairingResponse(string Status, RegisterDeviceResponse? Device);
public sealed record ApprovePairingRequest(string Code);
