namespace com.dalderix.Agent.Core;

/// <summary>Puts the Lightroom plug-in that ships inside the app into Lightroom's Modules folder.</summary>
public sealed class PluginInstaller(string bundledPluginDirectory)
{
    public bool SourceAvailable => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public string ModulesDirectory => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public string InstalledPath => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public PluginInstallState State() => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
    public string? Install() => throw new NotImplementedException("Mac app: plug-in install, login item, self-update, platform files");
}
