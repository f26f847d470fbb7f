namespace com.dalderix.Agent.Core;

/// <summary>
/// The tray icon's three states; <see cref="TrayText.State"/> chooses one. Attention means a person
/// should do something, such as choosing a Lightroom catalog or making room in a full vault.
/// </summary>
public enum TrayState { Ok, Busy, Attention }

/// <summary>Whether the Lightroom plugin is installed, and whether it is current.</summary>
public enum PluginInstallState { NotInstalled, UpToDate, UpdateAvailable }

/// <summary>What is wrong, if anything, that keeps the agent from backing up.</summary>
public enum ProblemKind { None, NotConnected, Offline, StorageFull, DiskFull, CatalogMissing, Other }

/// <summary>What the agent is currently doing.</summary>
public enum SyncActivity { Idle, Syncing, WaitingForLightroomToClose, Error }
