/*
 * Logs an error with an exception and a warning through the shared LogManager, then reads the log
 * file back and checks the "[LEVEL] [source] message" form and the exception text.
 */
using BriveTra.Infrastructure.Logging;
using Xunit;

namespace Tests.BriveTraInfrastructure;

public class LoggingTests
{
    [Fact]
    public void LoggerWritesLevelNameMessageAndException()
    {
        // A fresh marker ties the assertions to the lines from this run, in a file that other code
        // also writes.
        var marker = Guid.NewGuid().ToString("N");
        var logger = LogManager.Instance.GetLogger("InfraTest");

        logger.Error($"order failed {marker}", new InvalidOperationException("boom"));
        LogManager.Instance.Warning("OrderValidator", $"validation {marker}");

        // FileShare.ReadWrite lets the file open while the logger may still hold it for writing.
        using var stream = new FileStream(LogManager.Instance.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var text = new StreamReader(stream).ReadToEnd();
        Assert.Contains($"[ERROR] [InfraTest] order failed {marker}", text);
        Assert.Contains("System.InvalidOperationException: boom", text);
        Assert.Contains($"[WARNING] [OrderValidator] validation {marker}", text);
    }
}
