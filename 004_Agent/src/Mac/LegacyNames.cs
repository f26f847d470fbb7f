namespace com.dalderix.Agent.Core;

/// <summary>Carries what the agent kept under its old name, LrSync, over to DaldeRix.</summary>
public static class LegacyNames
{
    public static bool MoveDataFolder(string from, string to) => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
}
