using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace BriveTra.Infrastructure.Logging;

/// <summary>
/// Process-wide log sink. Lines are appended to one file per day under the user's application
/// data folder (BriveTra/Logs/brivetra-yyyyMMdd.log); named loggers share it.
/// </summary>
public sealed class LogManager
{
    #region Singleton
    private static readonly Lazy<LogManager> _instance = new(() => new LogManager());
    public static LogManager Instance => _instance.Value;
    #endregion

    #region Fields
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new(StringComparer.Ordinal);
    private readonly object _writeLock = new();
    private readonly string _logDirectory;
    private StreamWriter? _writer;
    private DateTime _writerDate;
    #endregion

    #region Constructor
    private LogManager()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(appData))
            appData = AppContext.BaseDirectory;

        _logDirectory = Path.Combine(appData, "BriveTra", "Logs");
    }
    #endregion

    /// <summary>
    /// The file today's lines go to.
    /// </summary>
    public string LogFilePath => GetFilePath(DateTime.Now.Date);

    #region Public Methods
    public FileLogger GetLogger(string name)
    {
        return _loggers.GetOrAdd(name ?? string.Empty, n => new FileLogger(this, n));
    }

    public void Info(string message) => Write(LogLevel.Info, nameof(LogManager), message, null);

    public void Debug(string source, string message) => Write(LogLevel.Debug, source, message, null);

    public void Warning(string source, string message, Exception? exception = null) =>
        Write(LogLevel.Warning, source, message, exception);

    public void Error(string source, string message, Exception? exception = null) =>
        Write(LogLevel.Error, source, message, exception);
    #endregion

    #region Internal Methods
    /// <summary>
    /// A failing disk never breaks the caller: write errors are dropped.
    /// </summary>
    internal void Write(LogLevel level, string source, string message, Exception? exception)
    {
        var now = DateTime.Now;
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] [")
            .Append(source).Append("] ")
            .Append(message);

        if (exception != null)
            line.AppendLine().Append(exception);

        lock (_writeLock)
        {
            try
            {
                var writer = GetWriter(now.Date);
                writer.WriteLine(line.ToString());
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
    #endregion

    #region Private Methods
    private string GetFilePath(DateTime date) =>
        Path.Combine(_logDirectory, $"brivetra-{date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log");

    /// <summary>
    /// Opens the day's file on first use and again after midnight. Other readers may open the
    /// file while it is written.
    /// </summary>
    private StreamWriter GetWriter(DateTime date)
    {
        if (_writer != null && _writerDate == date)
            return _writer;

        _writer?.Dispose();
        _writer = null;

        Directory.CreateDirectory(_logDirectory);
        var stream = new FileStream(GetFilePath(date), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        _writerDate = date;
        return _writer;
    }
    #endregion
}
