namespace BriveTra.Infrastructure.Logging;

/// <summary>
/// Named logger handed out by <see cref="LogManager.GetLogger"/>. Every line goes to the shared
/// log file of the LogManager, tagged with this logger's name.
/// </summary>
public sealed class FileLogger
{
    private readonly LogManager _manager;

    internal FileLogger(LogManager manager, string name)
    {
        _manager = manager;
        Name = name;
    }

    public string Name { get; }

    public void Debug(string message) => _manager.Write(LogLevel.Debug, Name, message, null);

    public void Info(string message) => _manager.Write(LogLevel.Info, Name, message, null);

    public void Warning(string message, Exception? exception = null) =>
        _manager.Write(LogLevel.Warning, Name, message, exception);

    public void Error(string message, Exception? exception = null) =>
        _manager.Write(LogLevel.Error, Name, message, exception);
}
