namespace com.dalderix.Agent.Core;

/// <summary>Upload was refused because this computer has not connected to a vault.</summary>
public sealed class NotConnectedException() : InvalidOperationException(
    "This computer isn't connected to your DaldeRix account yet: choose “Connect or restore…”.");
