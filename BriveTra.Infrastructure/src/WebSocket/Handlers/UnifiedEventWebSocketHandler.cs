using System.Text.Json;
using BriveTra.Core.Enums;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.Serialization;

namespace BriveTra.Infrastructure.WebSocket.Handlers;

/// <summary>
/// Reads one frame of the events stream, an envelope {"eventType","eventOwner","subscriptionType",
/// "value"}, and hands its value to the handler of that event type. Event types nobody handles
/// are skipped.
/// </summary>
public sealed class UnifiedEventWebSocketHandler
{
    private readonly AccountWebSocketHandler _accountHandler;
    private readonly AlertWebSocketHandler _alertHandler;
    private readonly FileLogger _logger;
    private readonly MailWebSocketHandler _mailHandler;
    private readonly OrderWebSocketHandler _orderHandler;
    private readonly PositionWebSocketHandler _positionHandler;
    private readonly SymbolWebSocketHandler _symbolHandler;
    private readonly SymbolParametersWebSocketHandler _symbolParametersHandler;

    public UnifiedEventWebSocketHandler(
        PositionWebSocketHandler positionHandler,
        OrderWebSocketHandler orderHandler,
        AlertWebSocketHandler alertHandler,
        MailWebSocketHandler mailHandler,
        AccountWebSocketHandler accountHandler,
        SymbolWebSocketHandler symbolHandler,
        SymbolParametersWebSocketHandler symbolParametersHandler)
    {
        _positionHandler = positionHandler ?? throw new ArgumentNullException(nameof(positionHandler));
        _orderHandler = orderHandler ?? throw new ArgumentNullException(nameof(orderHandler));
        _alertHandler = alertHandler ?? throw new ArgumentNullException(nameof(alertHandler));
        _mailHandler = mailHandler ?? throw new ArgumentNullException(nameof(mailHandler));
        _accountHandler = accountHandler ?? throw new ArgumentNullException(nameof(accountHandler));
        _symbolHandler = symbolHandler ?? throw new ArgumentNullException(nameof(symbolHandler));
        _symbolParametersHandler = symbolParametersHandler ?? throw new ArgumentNullException(nameof(symbolParametersHandler));
        _logger = LogManager.Instance.GetLogger(nameof(UnifiedEventWebSocketHandler));
    }

    public void HandleMessage(string json)
    {
        var message = MessageDeserializer.Instance.DeserializeRawWebSocketMessage(json);
        if (message == null)
        {
            _logger.Warning("Dropped an events frame that is not an event envelope.");
            return;
        }

        var value = message.Value as JsonElement?;

        switch (message.EventType)
        {
            case EnWebSocketEventType.NewPosition:
                _positionHandler.Handle(PositionEventType.New, value);
                break;
            case EnWebSocketEventType.UpdatePosition:
                _positionHandler.Handle(PositionEventType.Update, value);
                break;
            case EnWebSocketEventType.ClosePosition:
            case EnWebSocketEventType.DeletePosition:
                _positionHandler.Handle(PositionEventType.Close, value);
                break;

            case EnWebSocketEventType.NewMarketOrder:
                _orderHandler.HandleMarketOrder(OrderEventType.New, value);
                break;
            case EnWebSocketEventType.UpdateMarketOrder:
            case EnWebSocketEventType.ReQuotableOrder:
                _orderHandler.HandleMarketOrder(OrderEventType.Update, value);
                break;
            case EnWebSocketEventType.DeleteRejectedMarketOrder:
            case EnWebSocketEventType.DeleteAcceptedMarketOrder:
                _orderHandler.HandleMarketOrder(OrderEventType.Delete, value);
                break;

            case EnWebSocketEventType.NewPendingOrder:
                _orderHandler.HandlePendingOrder(OrderEventType.New, value);
                break;
            case EnWebSocketEventType.UpdatePendingOrder:
                _orderHandler.HandlePendingOrder(OrderEventType.Update, value);
                break;
            case EnWebSocketEventType.DeletePendingOrder:
                _orderHandler.HandlePendingOrder(OrderEventType.Delete, value);
                break;

            case EnWebSocketEventType.NewSLTPOrder:
                _orderHandler.HandleSLTPOrder(OrderEventType.New, value);
                break;
            case EnWebSocketEventType.UpdateSLTPOrder:
                _orderHandler.HandleSLTPOrder(OrderEventType.Update, value);
                break;
            case EnWebSocketEventType.DeleteSLTPOrder:
                _orderHandler.HandleSLTPOrder(OrderEventType.Delete, value);
                break;

            case EnWebSocketEventType.AccountSummaries:
                _accountHandler.HandleSummary(value);
                break;
            case EnWebSocketEventType.AccountHistory:
                _accountHandler.HandleHistory(value);
                break;

            case EnWebSocketEventType.NewAlert:
                _alertHandler.Handle(AlertEventType.New, value);
                break;
            case EnWebSocketEventType.UpdateAlert:
                _alertHandler.Handle(AlertEventType.Update, value);
                break;
            case EnWebSocketEventType.DeleteAlert:
                _alertHandler.Handle(AlertEventType.Delete, value);
                break;

            case EnWebSocketEventType.NewMail:
                _mailHandler.Handle(MailEventType.New, value);
                break;

            case EnWebSocketEventType.NewSymbol:
                _symbolHandler.Handle(SymbolEventType.New, value);
                break;
            case EnWebSocketEventType.UpdateSymbol:
                _symbolHandler.Handle(SymbolEventType.Update, value);
                break;
            case EnWebSocketEventType.DeleteSymbol:
                _symbolHandler.Handle(SymbolEventType.Delete, value);
                break;

            case EnWebSocketEventType.UpdateClientSymbolParameters:
                _symbolParametersHandler.Handle(SymbolParametersEventType.Update, value);
                break;
            case EnWebSocketEventType.AllClientSymbolsParametersChanged:
                _symbolParametersHandler.Handle(SymbolParametersEventType.AllChanged, value);
                break;

            default:
                _logger.Debug($"No handler for event type {message.EventType}.");
                break;
        }
    }
}
