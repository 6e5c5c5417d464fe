using System.Text.Json;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

public sealed class OrderWebSocketEventArgs<TOrder> : EventArgs where TOrder : class
{
    public OrderEventType EventType { get; init; }

    /// <summary>
    /// Null for a Delete event, which carries only the id.
    /// </summary>
    public TOrder? Order { get; init; }

    public TicketId OrderId { get; init; }
}

/// <summary>
/// Turns market, pending and SL/TP order events into one event per order kind.
/// </summary>
public sealed class OrderWebSocketHandler
{
    public event EventHandler<OrderWebSocketEventArgs<MarketOrder>>? MarketOrderReceived;

    public event EventHandler<OrderWebSocketEventArgs<PendingOrder>>? PendingOrderReceived;

    public event EventHandler<OrderWebSocketEventArgs<SLTPOrder>>? SLTPOrderReceived;

    internal void HandleMarketOrder(OrderEventType eventType, JsonElement? value) =>
        Raise(MarketOrderReceived, eventType, value, order => order.Id);

    internal void HandlePendingOrder(OrderEventType eventType, JsonElement? value) =>
        Raise(PendingOrderReceived, eventType, value, order => order.Id);

    internal void HandleSLTPOrder(OrderEventType eventType, JsonElement? value) =>
        Raise(SLTPOrderReceived, eventType, value, order => order.Id);

    private void Raise<TOrder>(
        EventHandler<OrderWebSocketEventArgs<TOrder>>? handler,
        OrderEventType eventType,
        JsonElement? value,
        Func<TOrder, TicketId> getId) where TOrder : class
    {
        if (eventType == OrderEventType.Delete)
        {
            if (WebSocketPayload.TryReadId(value, out var id))
                handler?.Invoke(this, new OrderWebSocketEventArgs<TOrder> { EventType = eventType, OrderId = new TicketId(id) });
            return;
        }

        if (WebSocketPayload.TryRead<TOrder>(value, out var order))
            handler?.Invoke(this, new OrderWebSocketEventArgs<TOrder> { EventType = eventType, Order = order, OrderId = getId(order!) });
    }
}
