namespace com.dalderix.Agent.Core;

/// <summary>What the primary action button does. One action, not a tooltip and not a third surface.</summary>
/// <remarks>
/// Each state carries the action it has: an error offers a retry only, a missing catalog offers choosing
/// one, and an idle agent offers nothing.
/// </remarks>
public enum HomeAction { None, Connect, ChooseCatalog, ResumeFolders, TryAgain, TurnOnBackup }

/// <summary>What the Home screen's panel needs to show away from the tray: colours only, no renderer.</summary>
public enum HomeTone { Good, Working, Attention, Off }
