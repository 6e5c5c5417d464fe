using System.Text.Json;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class PositionWebSocketEventArgs : EventArgs
{
    public PositionEventType EventType { get; init; }

    /// <summary>
    /// Null for a Close event, which carries only the id.
    /// </summary>
    public Position? Position { get; init; }

    public TicketId PositionId { get; init; }
}

/// <summary>
/// Turns position events into PositionReceived: New/Update carry the position, Close its id.
/// </summary>
public sealed class PositionWebSocketHandler
{
    public event EventHandler<PositionWebSocketEventArgs>? PositionReceived;

    internal void Handle(PositionEventType eventType, JsonElement? value)
    {
        if (eventType == PositionEventType.Close)
        {
            if (WebSocketPayload.TryReadId(value, out var id))
                PositionReceived?.Invoke(this, new PositionWebSocketEventArgs { EventType = eventType, PositionId = new TicketId(id) });
            return;
        }

        if (WebSocketPayload.TryRead<Position>(value, out var position))
            PositionReceived?.Invoke(this, new PositionWebSocketEventArgs { EventType = eventType, Position = position, PositionId = position!.Id });
    }
}
