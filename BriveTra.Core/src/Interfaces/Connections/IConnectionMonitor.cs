namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// Defines connection health status.
    /// </summary>
    public enum ConnectionHealthStatus
    {
        /// <summary>
        /// All connections are healthy and connected.
        /// </summary>
        Healthy = 0,

        /// <summary>
        /// Some connections are disconnected or unstable.
        /// </summary>
        Degraded = 1,

        /// <summary>
        /// Critical services are down.
        /// </summary>
        Impaired = 2,

        /// <summary>
        /// All connections are lost.
        /// </summary>
        Critical = 3,

        /// <summary>
        /// No connections exist.
        /// </summary>
        Offline = 4
    }

    /// <summary>
    /// Monitors connection health and triggers automatic reconnection.
    /// </summary>
    public interface IConnectionMonitor
    {
        /// <summary>
        /// Holds every registered connection, whatever its state.
        /// </summary>
        System.Collections.Generic.IReadOnlyCollection<IConnectionMonitorable> Connections { get; }

        System.Collections.Generic.IReadOnlyCollection<IConnectionMonitorable> ConnectedConnections { get; }

        System.Collections.Generic.IReadOnlyCollection<IConnectionMonitorable> DisconnectedConnections { get; }

        /// <summary>
        /// The severity order goes from Healthy to Critical, with Offline meaning no connections
        /// exist at all.
        /// </summary>
        ConnectionHealthStatus OverallHealth { get; }

        bool IsMonitoring { get; }

        event System.EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        event System.EventHandler<ConnectionHealthStatus>? HealthStatusChanged;

        event System.EventHandler<ConnectionFailedEventArgs>? ConnectionFailed;

        /// <summary>
        /// Connections are removed by ConnectionId, so ids should be unique.
        /// </summary>
        void RegisterConnection(IConnectionMonitorable connection);

        void UnregisterConnection(string connectionId);

        void StartMonitoring();

        void StopMonitoring();

        /// <summary>
        /// The task result tells whether reconnecting succeeded.
        /// </summary>
        System.Threading.Tasks.Task<bool> ReconnectAsync(
            string connectionId,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task ReconnectAllAsync(
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// A snapshot of the current states.
        /// </summary>
        ConnectionStatusSummary GetStatusSummary();
    }
}
