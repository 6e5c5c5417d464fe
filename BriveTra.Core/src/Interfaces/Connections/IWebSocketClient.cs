/*
 * Declares a WebSocket client that reports state changes, errors and incoming messages through
 * events and sends raw byte payloads.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Connections
{
    /// <summary>
    /// WebSocket client interface for real-time market data and events.
    /// </summary>
    public interface IWebSocketClient
    {
        EnConnectionState State { get; }

        /// <summary>
        /// Messages arrive as raw bytes, and turning them into typed events is left to the
        /// subscriber.
        /// </summary>
        event System.EventHandler<System.ReadOnlyMemory<byte>>? MessageReceived;

        event System.EventHandler<EnConnectionState>? StateChanged;

        event System.EventHandler<System.Exception>? ErrorOccurred;

        System.Threading.Tasks.Task ConnectAsync(
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task DisconnectAsync(
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task SendAsync(
            System.ReadOnlyMemory<byte> message,
            System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task ReconnectAsync(
            System.Threading.CancellationToken cancellationToken = default);
    }
}
