namespace com.dalderix.Agent.Core;

/// <summary>What the primary action button does. One action, not a tooltip and not a third surface.</summary>
/// <remarks>
/// Each state carries the action it has: an error offers a retry only, a missing catalog offers choosing
/// one, and an idle agent offers nothing.
/// </remarks>
public enum HomeAction { None, Connect, ChooseCatalog, ResumeFolders, TryAgain, TurnOnBackup }

/// <summary>What the Home screen's panel needs to show away from the tray: colours only, no renderer.</summary>
public enum HomeTone { Good, Working, Attention, Off }

/// <summary>What the Home screen shows: one headline, a detail line, a tone, and the one action with its button text.</summary>
public sealed record HomeView(string Headline, string? Detail, HomeTone Tone, HomeAction Action, string? ActionText);

/// <summary>The Home screen's wording, and the kind of problem an exception is.</summary>
public static class HomeText
{
    public static HomeView For(AgentStatus status, bool connected) =>
        throw new NotImplementedException("Status wording and the home page");

    public static ProblemKind Classify(Exception ex) =>
        throw new NotImplementedException("Status wording and the home page");
}
