using System.Text.Json;
using BriveTra.Core.Models.Notifications.Mails;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class MailWebSocketEventArgs : EventArgs
{
    public MailEventType EventType { get; init; }

    /// <summary>
    /// Null for a Delete event, which carries only the id.
    /// </summary>
    public Mail? Mail { get; init; }

    public ulong MailId { get; init; }
}

public sealed class MailWebSocketHandler
{
    public event EventHandler<MailWebSocketEventArgs>? MailReceived;

    internal void Handle(MailEventType eventType, JsonElement? value)
    {
        if (eventType == MailEventType.Delete)
        {
            if (WebSocketPayload.TryReadId(value, out var id))
                MailReceived?.Invoke(this, new MailWebSocketEventArgs { EventType = eventType, MailId = id });
            return;
        }

        if (WebSocketPayload.TryRead<Mail>(value, out var mail))
            MailReceived?.Invoke(this, new MailWebSocketEventArgs { EventType = eventType, Mail = mail, MailId = mail!.Id });
    }
}
