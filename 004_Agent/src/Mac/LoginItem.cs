namespace com.dalderix.Agent.Core;

/// <summary>Starts the app at login, hidden (<c>--background</c>), through a per-user launch agent.</summary>
public sealed class LoginItem
{
    public bool IsEnabled => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public void Enable(string executablePath) => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public void Disable() => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
}
