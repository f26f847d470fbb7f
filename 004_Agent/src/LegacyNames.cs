namespace com.dalderix.Agent.Core;

/// <summary>Carries what the agent kept under its old name, LrSync, over to DaldeRix.</summary>
public static class LegacyNames
{
    /// <summary>Moves the old data folder to the new name, once: only when the old one exists and the new
    /// one does not, so a later launch never mixes the two.</summary>
    /// <remarks>Runs at startup before logging exists, so it never throws: a failed move leaves the old
    /// folder where it was and the agent starts fresh, which is better than not starting.</remarks>
    /// <returns>True only when the folder moved.</returns>
    public static bool MoveDataFolder(string from, string to)
    {
        try
        {
            // Path.Exists is true for a file or a folder at the target, so nothing already there
            // is replaced.
            if (!Directory.Exists(from) || Path.Exists(to)) return false;
            // The parent is created because Directory.Move fails when the destination's parent is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to))!);
            Directory.Move(from, to);
            return true;
        }
        catch (Exception)
        {
            // Any failure counts as no move, as the remarks require.
            return false;
        }
    }
}
