/*
 * Exposes what a connection monitor needs from one connection: its identity, its current state and
 * changes to it, a priority and an essential flag, and its reconnect limits with an on-demand
 * reconnect.
 */
namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// Interface for connections that can be monitored for health and auto-reconnected.
    /// </summary>
    public interface IConnectionMonitorable
    {
        string ConnectionId { get; }

        string ConnectionName { get; }

        Enums.EnConnectionState State { get; }

        int Priority { get; }

        bool IsEssential { get; }

        bool SupportsAutoReconnect { get; }

        int MaxReconnectAttempts { get; }

        /// <summary>
        /// Comparing CurrentReconnectAttempts with MaxReconnectAttempts gives the tries left.
        /// </summary>
        int CurrentReconnectAttempts { get; }

        System.Threading.Tasks.Task<bool> ReconnectAsync(
            System.Threading.CancellationToken cancellationToken = default);

        event System.EventHandler<Enums.EnConnectionState>? StateChanged;
    }
}
