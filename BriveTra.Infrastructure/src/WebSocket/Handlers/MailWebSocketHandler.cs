using System.Text.Json;
using BriveTra.Core.Models.Notifications.Mails;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class MailWebSocketEventArgs : EventArgs
{
    public MailEventType EventType { get; init; }

    public Mail? Mail { get; init; }
}

public sealed class MailWebSocketHandler
{
    public event EventHandler<MailWebSocketEventArgs>? MailReceived;

    internal void Handle(MailEventType eventType, JsonElement? value)
    {
        if (WebSocketPayload.TryRead<Mail>(value, out var mail))
            MailReceived?.Invoke(this, new MailWebSocketEventArgs { EventType = eventType, Mail = mail });
    }
}
