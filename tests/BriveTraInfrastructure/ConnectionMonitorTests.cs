/*
 * Checks that the process-wide connection monitor notices a dropped connection and brings it back.
 * FlakyConnection raises StateChanged synchronously and fails its first reconnect. The test can
 * therefore see it among the disconnected connections right after the drop, then wait for
 * ConnectionRestored for this connection and check the attempt count. The finally block detaches
 * the handler, stops monitoring and unregisters, so the shared monitor is left as it was found.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Infrastructure.WebSocket;
using Xunit;

namespace Tests.BriveTraInfrastructure;

[Collection(SingletonCollection.Name)]
public class ConnectionMonitorTests
{
    private sealed class FlakyConnection : IConnectionMonitorable
    {
        /// <summary>
        /// The "N" Guid makes each instance's id unique, so the restore handler can ignore events
        /// for other connections the singleton tracks.
        /// </summary>
        public string ConnectionId { get; } = "test-" + Guid.NewGuid().ToString("N");
        public string ConnectionName => "Test feed";
        public EnConnectionState State { get; private set; } = EnConnectionState.Connected;
        public int Priority => 1;
        public bool IsEssential => true;
        public bool SupportsAutoReconnect => true;
        public int MaxReconnectAttempts => 3;
        public int CurrentReconnectAttempts => 0;
        public int ReconnectCalls;
        public event EventHandler<EnConnectionState>? StateChanged;

        public void Drop() => Set(EnConnectionState.Disconnected);

        /// <summary>
        /// Interlocked.Increment returns the new count, so call 1 returns false and call 2 sets
        /// Connected; the test's expected ReconnectAttemptsNeeded of 2 follows from this.
        /// </summary>
        public Task<bool> ReconnectAsync(CancellationToken cancellationToken = default)
        {
            // The first try fails, the second brings the feed back.
            if (Interlocked.Increment(ref ReconnectCalls) < 2)
                return Task.FromResult(false);
            Set(EnConnectionState.Connected);
            return Task.FromResult(true);
        }

        private void Set(EnConnectionState state)
        {
            // State is set before the event fires, so a handler that reads State sees the new
            // value.
            State = state;
            StateChanged?.Invoke(this, state);
        }
    }

    [Fact]
    public async Task DroppedConnectionIsReconnectedAndReported()
    {
        var monitor = ConnectionMonitorService.Instance;
        var connection = new FlakyConnection();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // event handler on the monitor's thread.
        var restored = new TaskCompletionSource<ConnectionRestoredEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ConnectionRestoredEventArgs> onRestored = (_, args) =>
        {
            if (args.ConnectionId == connection.ConnectionId) restored.TrySetResult(args);
        };
        // Subscribed before registering, so a restore that happens quickly cannot be missed.
        monitor.ConnectionRestored += onRestored;
        try
        {
            monitor.RegisterConnection(connection);
            monitor.StartMonitoring();

            connection.Drop();
            // This holds at once because Drop raises StateChanged synchronously.
            Assert.Contains(connection, monitor.DisconnectedConnections);

            var args = await restored.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal(2, args.ReconnectAttemptsNeeded);
            Assert.Contains(connection, monitor.ConnectedConnections);
        }
        finally
        {
            monitor.ConnectionRestored -= onRestored;
            monitor.StopMonitoring();
            monitor.UnregisterConnection(connection.ConnectionId);
        }
    }
}
