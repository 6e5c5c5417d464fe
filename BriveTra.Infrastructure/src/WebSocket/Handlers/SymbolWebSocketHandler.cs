using System.Text.Json;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class SymbolWebSocketEventArgs : EventArgs
{
    public SymbolEventType EventType { get; init; }

    /// <summary>
    /// Null for a Delete event, which carries only the id.
    /// </summary>
    public Symbol? Symbol { get; init; }

    public SymbolId SymbolId { get; init; }
}

public sealed class SymbolWebSocketHandler
{
    public event EventHandler<SymbolWebSocketEventArgs>? SymbolReceived;

    internal void Handle(SymbolEventType eventType, JsonElement? value)
    {
        if (eventType == SymbolEventType.Delete)
        {
            if (WebSocketPayload.TryReadId(value, out var id))
                SymbolReceived?.Invoke(this, new SymbolWebSocketEventArgs { EventType = eventType, SymbolId = new SymbolId(id) });
            return;
        }

        if (WebSocketPayload.TryRead<Symbol>(value, out var symbol))
            SymbolReceived?.Invoke(this, new SymbolWebSocketEventArgs { EventType = eventType, Symbol = symbol, SymbolId = symbol!.Id });
    }
}
