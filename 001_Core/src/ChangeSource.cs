namespace com.dalderix.Core;

/// Which device sent this photo's latest change.
///
/// Only the plugin's own live reports are worth showing — a snapshot is a
/// computer swept by hand.
public enum ChangeSource
{
    /// <summary>
    /// Implicit values: Snapshot is 0, Plugin is 1; reordering changes both.
    /// </summary>
    Snapshot,
    Plugin,
}
