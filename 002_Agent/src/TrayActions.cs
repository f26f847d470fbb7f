/*
 * Groups the tray's callbacks; SendDiagnostics may be omitted and then stays null.
 */
namespace com.dalderix.Agent;

public sealed record TrayActions(Action Open, Action SyncNow, Action Quit, Action? SendDiagnostics = null);
