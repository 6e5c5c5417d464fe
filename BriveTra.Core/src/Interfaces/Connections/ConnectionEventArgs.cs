using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// A monitored connection moved from one state to another.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public string ConnectionId { get; init; } = string.Empty;
        public string ConnectionName { get; init; } = string.Empty;
        public EnConnectionState PreviousState { get; init; }
        public EnConnectionState NewState { get; init; }
        public string? Reason { get; init; }
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A connection gave up reconnecting after AttemptsMade tries.
    /// </summary>
    public class ConnectionFailedEventArgs : EventArgs
    {
        public string ConnectionId { get; init; } = string.Empty;
        public string ConnectionName { get; init; } = string.Empty;
        public int AttemptsMade { get; init; }
        public Exception? LastError { get; init; }
    }

    /// <summary>
    /// A reconnect attempt has started.
    /// </summary>
    public class ConnectionReconnectingEventArgs : EventArgs
    {
        public string ConnectionId { get; init; } = string.Empty;
        public string ConnectionName { get; init; } = string.Empty;
        public int CurrentAttempt { get; init; }
        public int MaxAttempts { get; init; }
    }

    /// <summary>
    /// A connection is connected again after ReconnectAttemptsNeeded tries.
    /// </summary>
    public class ConnectionRestoredEventArgs : EventArgs
    {
        public string ConnectionId { get; init; } = string.Empty;
        public string ConnectionName { get; init; } = string.Empty;
        public int ReconnectAttemptsNeeded { get; init; }
    }

    /// <summary>
    /// A snapshot of the monitored connections, keyed by ConnectionId.
    /// </summary>
    public class ConnectionStatusSummary
    {
        public ConnectionHealthStatus OverallHealth { get; init; }
        public int TotalConnections { get; init; }
        public int ConnectedCount { get; init; }
        public int EssentialConnectedCount { get; init; }
        public int EssentialTotalCount { get; init; }
        public TimeSpan Uptime { get; init; }
        public IReadOnlyDictionary<string, IConnectionMonitorable> Connections { get; init; } =
            new Dictionary<string, IConnectionMonitorable>();
    }
}
