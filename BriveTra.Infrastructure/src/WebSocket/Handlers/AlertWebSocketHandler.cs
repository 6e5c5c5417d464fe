using System.Text.Json;
using BriveTra.Core.Models.Notifications.Alerts;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class AlertWebSocketEventArgs : EventArgs
{
    public AlertEventType EventType { get; init; }

    /// <summary>
    /// Null for a Delete event, which carries only the id.
    /// </summary>
    public Alert? Alert { get; init; }

    public ulong AlertId { get; init; }
}

public sealed class AlertWebSocketHandler
{
    public event EventHandler<AlertWebSocketEventArgs>? AlertReceived;

    internal void Handle(AlertEventType eventType, JsonElement? value)
    {
        if (eventType == AlertEventType.Delete)
        {
            if (WebSocketPayload.TryReadId(value, out var id))
                AlertReceived?.Invoke(this, new AlertWebSocketEventArgs { EventType = eventType, AlertId = id });
            return;
        }

        if (WebSocketPayload.TryRead<Alert>(value, out var alert))
            AlertReceived?.Invoke(this, new AlertWebSocketEventArgs { EventType = eventType, Alert = alert, AlertId = alert!.Id });
    }
}
