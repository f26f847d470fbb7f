/*
 * Contract for a tray icon that is redrawn from the agent's current status.
 */
using com.dalderix.Agent.Core;

namespace com.dalderix.Agent;

public interface ITrayIcon
{
    void Update(AgentStatus status);
}
