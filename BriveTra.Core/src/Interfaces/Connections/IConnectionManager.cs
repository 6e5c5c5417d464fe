using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// Manages lifecycle of all connections (various types of connections: REST API, WebSocket, Market Data, etc.).
    /// </summary>
    public interface IConnectionManager
    {
        /// <summary>
        /// A single state that combines all managed connections.
        /// </summary>
        EnConnectionState OverallState { get; }

        bool IsConnected { get; }

        event System.EventHandler<EnConnectionState>? OverallStateChanged;

        /// <summary>
        /// This covers every connection kind together, such as REST, WebSocket and market data.
        /// </summary>
        System.Threading.Tasks.Task ConnectAllAsync(
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task DisconnectAllAsync(
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task ReconnectAllAsync(
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Looked up by name, not by id.
        /// </summary>
        EnConnectionState GetConnectionState(string connectionName);
    }
}
