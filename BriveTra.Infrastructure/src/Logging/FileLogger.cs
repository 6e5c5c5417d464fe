namespace BriveTra.Infrastructure.Logging;

/// <summary>
/// Named logger handed out by <see cref="LogManager.GetLogger"/>. Every line goes to the shared
/// log file of the LogManager, tagged with this logger's name.
/// </summary>
public sealed class FileLogger
{
    private readonly LogManager _manager;
    private readonly string _name;

    internal FileLogger(LogManager manager, string name)
    {
        _manager = manager;
        _name = name;
    }

    public void Debug(string message) => _manager.Write(LogLevel.Debug, _name, message, null);

    public void Info(string message) => _manager.Write(LogLevel.Info, _name, message, null);

    public void Warning(string message, Exception? exception = null) =>
        _manager.Write(LogLevel.Warning, _name, message, exception);

    public void Error(string message, Exception? exception = null) =>
        _manager.Write(LogLevel.Error, _name, message, exception);
}
