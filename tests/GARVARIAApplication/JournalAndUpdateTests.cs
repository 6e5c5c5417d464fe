/*
 * Two checks on process-wide hooks: Journal.Add must land in whatever IJournalLog is assigned to
 * Journal.Log, and UpdateService must read its manifest from the feed URL set through
 * Brand.SetRuntimeOverride. Each test swaps the shared setting in, then puts it back in a finally
 * block so that later tests keep the program's own values.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using GARVARIA.Application.Journal;
using GARVARIA.Application.Update;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Journal;
using Xunit;

namespace Tests.GARVARIAApplication;

public class JournalAndUpdateTests
{
    /// <summary>
    /// Keeps every entry in memory. Add and Snapshot both lock the list, so an entry added from
    /// another thread can't race a reader, and Snapshot hands back a copy.
    /// </summary>
    private sealed class RecordingLog : IJournalLog
    {
        public readonly List<JournalEntry> Entries = new();
        public event Action<JournalEntry>? EntryAdded;

        public void Add(JournalSource source, string message, DateTime? time = null)
        {
            var entry = new JournalEntry { Time = time ?? DateTime.Now, Source = source, Message = message };
            lock (Entries) Entries.Add(entry);
            EntryAdded?.Invoke(entry);
        }

        public IReadOnlyList<JournalEntry> Snapshot()
        {
            lock (Entries) return Entries.ToList();
        }
    }

    [Fact]
    public void Journal_add_reaches_the_log_the_program_set()
    {
        // Journal.Log is static, so the log in place before the test is kept here and restored
        // below.
        var previous = Journal.Log;
        var log = new RecordingLog();
        try
        {
            Journal.Log = log;
            Journal.Add(JournalSource.Connection, "Connected to 127.0.0.1");

            Assert.Contains(log.Snapshot(), e => e.Source == JournalSource.Network && e.Message == "Connected to 127.0.0.1");
        }
        finally
        {
            Journal.Log = previous;
        }
    }

    [Fact]
    public async Task Update_check_reads_the_feed_set_for_the_brand()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with a manifest whose only platform entry is keyed by this
        // machine's PlatformDetector.PlatformString.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = "999.0.0",
                platforms = new Dictionary<string, object>
                {
                    [PlatformDetector.PlatformString] = new { downloadUrl = $"http://127.0.0.1:{port}/setup", sha256 = "" }
                }
            });
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        try
        {
            Brand.SetRuntimeOverride("UpdateFeedUrl", $"http://127.0.0.1:{port}/manifest.json");
            Assert.True(await UpdateService.Instance.CheckForUpdateAsync());
            Assert.Equal("999.0.0", UpdateService.Instance.LatestUpdate!.Version);
            // Awaiting the server task surfaces any exception thrown while it answered.
            await serve;
        }
        finally
        {
            Brand.SetRuntimeOverride("UpdateFeedUrl", "");
        }
    }
}
