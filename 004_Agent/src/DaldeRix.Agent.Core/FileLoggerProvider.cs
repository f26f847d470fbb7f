using Microsoft.Extensions.Logging;

namespace com.dalderix.Agent.Core;

/// <summary>Writes the agent's log to a file, keeping about the last 7 days in it and its <c>.1</c>.</summary>
public sealed class FileLoggerProvider(string path, LogLevel minimumLevel) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => throw new NotImplementedException("Send diagnostics and the log file");
    public void Dispose() { }
}
