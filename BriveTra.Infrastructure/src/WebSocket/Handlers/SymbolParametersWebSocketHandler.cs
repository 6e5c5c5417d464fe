using System.Text.Json;
using BriveTra.Core.Models.Account.Parameters;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class SymbolParametersWebSocketEventArgs : EventArgs
{
    public SymbolParametersEventType EventType { get; init; }

    /// <summary>
    /// The changed parameters of an Update event.
    /// </summary>
    public SymbolParameters? SymbolParameters { get; init; }

    /// <summary>
    /// The full list of an AllChanged event; null when the server sent the notice alone.
    /// </summary>
    public IReadOnlyList<SymbolParameters>? SymbolParametersList { get; init; }
}

public sealed class SymbolParametersWebSocketHandler
{
    public event EventHandler<SymbolParametersWebSocketEventArgs>? SymbolParametersReceived;

    internal void Handle(SymbolParametersEventType eventType, JsonElement? value)
    {
        if (eventType == SymbolParametersEventType.AllChanged)
        {
            List<SymbolParameters>? list = null;
            if (value is { ValueKind: JsonValueKind.Array })
                WebSocketPayload.TryRead(value, out list);

            SymbolParametersReceived?.Invoke(this, new SymbolParametersWebSocketEventArgs { EventType = eventType, SymbolParametersList = list });
            return;
        }

        if (WebSocketPayload.TryRead<SymbolParameters>(value, out var parameters))
            SymbolParametersReceived?.Invoke(this, new SymbolParametersWebSocketEventArgs { EventType = eventType, SymbolParameters = parameters });
    }
}
