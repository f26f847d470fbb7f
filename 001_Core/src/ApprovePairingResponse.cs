/*
 * Holds a device's name and platform as an immutable record compared by value.
 */
namespace com.dalderix.Core;

public sealed record ApprovePairingResponse(string DeviceName, string Platform);
