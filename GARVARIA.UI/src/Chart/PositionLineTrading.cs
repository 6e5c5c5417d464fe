using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Chart;

/// <summary>
/// The trading side of a chart's position lines: the lines of the open positions of a symbol, and
/// what dragging a stop-loss/take-profit line (or the entry line, to add one) and double-clicking a
/// position line do on the server.
/// </summary>
public static class PositionLineTrading
{
    private const string BuyColor = "#1E88E5";
    private const string SellColor = "#E53935";
    private const string StopLossColor = "#E53935";
    private const string TakeProfitColor = "#43A047";

    /// <summary>Entry, SL and TP lines of the positions of the given symbol.</summary>
    public static List<PositionOverlayLine> BuildLines(IEnumerable<PositionViewModel>? positions, string symbolName, SymbolId symbolId)
    {
        var lines = new List<PositionOverlayLine>();
        if (positions == null)
            return lines;
        foreach (var p in positions.ToList())
        {
            if (!(symbolId.IsValid && p.SymbolId == symbolId) && !string.Equals(p.Symbol, symbolName, StringComparison.OrdinalIgnoreCase))
                continue;
            ulong ticket = p.Ticket.Value;
            lines.Add(new PositionOverlayLine
            {
                Ticket = ticket, Price = p.Price, LineType = PositionOverlayLineType.EntryPrice, IsBuy = p.IsBuy,
                IsDraggable = false, ColorHex = p.IsBuy ? BuyColor : SellColor, Label = $"#{ticket} {p.Type} {p.Volume}"
            });
            if (p.StopLossValue is > 0)
                lines.Add(new PositionOverlayLine
                {
                    Ticket = ticket, Price = p.StopLossValue.Value, LineType = PositionOverlayLineType.StopLoss, IsBuy = p.IsBuy,
                    IsDraggable = true, ColorHex = StopLossColor, Label = $"SL #{ticket}"
                });
            if (p.TakeProfitValue is > 0)
                lines.Add(new PositionOverlayLine
                {
                    Ticket = ticket, Price = p.TakeProfitValue.Value, LineType = PositionOverlayLineType.TakeProfit, IsBuy = p.IsBuy,
                    IsDraggable = true, ColorHex = TakeProfitColor, Label = $"TP #{ticket}"
                });
        }
        return lines;
    }

    /// <summary>Price, SL and TP lines of the pending orders of the given symbol (all draggable).</summary>
    public static List<PositionOverlayLine> BuildPendingLines(IEnumerable<PendingOrder>? orders, string symbolName, SymbolId symbolId)
    {
        var lines = new List<PositionOverlayLine>();
        if (orders == null)
            return lines;
        foreach (var o in orders)
        {
            if (!(symbolId.IsValid && o.SymbolId == symbolId) && !string.Equals(o.SymbolName, symbolName, StringComparison.OrdinalIgnoreCase))
                continue;
            ulong ticket = o.Id.Value;
            bool isBuy = o.Type is BriveTra.Core.Enums.EnPendingType.BuyLimit or BriveTra.Core.Enums.EnPendingType.BuyStop;
            lines.Add(new PositionOverlayLine
            {
                Ticket = ticket, Price = o.Price, LineType = PositionOverlayLineType.EntryPrice, IsBuy = isBuy, IsPendingOrder = true,
                IsDraggable = true, ColorHex = isBuy ? BuyColor : SellColor, Label = $"#{ticket} {o.Type} {o.Amount:0.00}"
            });
            if (o.StopLoss is > 0)
                lines.Add(new PositionOverlayLine
                {
                    Ticket = ticket, Price = o.StopLoss.Value, LineType = PositionOverlayLineType.StopLoss, IsBuy = isBuy, IsPendingOrder = true,
                    IsDraggable = true, ColorHex = StopLossColor, Label = $"SL #{ticket}"
                });
            if (o.TakeProfit is > 0)
                lines.Add(new PositionOverlayLine
                {
                    Ticket = ticket, Price = o.TakeProfit.Value, LineType = PositionOverlayLineType.TakeProfit, IsBuy = isBuy, IsPendingOrder = true,
                    IsDraggable = true, ColorHex = TakeProfitColor, Label = $"TP #{ticket}"
                });
        }
        return lines;
    }

    /// <summary>
    /// A dragged pending-order line moves the order: its price (entry line) or its SL/TP.
    /// </summary>
    public static async Task<bool> ApplyPendingDragAsync(PositionLineDragCompletedEventArgs e, PendingOrder order)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || e.NewPrice <= 0)
            return false;
        double price = e.LineType == PositionOverlayLineType.EntryPrice ? e.NewPrice : order.Price;
        double? sl = e.LineType == PositionOverlayLineType.StopLoss ? e.NewPrice : order.StopLoss;
        double? tp = e.LineType == PositionOverlayLineType.TakeProfit ? e.NewPrice : order.TakeProfit;
        var response = await client.Trading.UpdatePendingOrderAsync(order.Id, price, order.Amount, sl, tp, order.Comment ?? string.Empty);
        PositionLineService.Instance.RequestTradePanelRefresh();
        return response?.Success == true;
    }

    /// <summary>
    /// Stop loss and take profit after a drag: the dragged line (or the line created from the
    /// entry line) takes the new price, the other keeps its current value.
    /// </summary>
    public static (double? StopLoss, double? TakeProfit) ResolveStops(PositionLineDragCompletedEventArgs e, double? currentStopLoss, double? currentTakeProfit)
    {
        var target = e.IsCreatingNewLine ? e.CreatedLineType : e.LineType;
        return target switch
        {
            PositionOverlayLineType.StopLoss => (e.NewPrice, currentTakeProfit),
            PositionOverlayLineType.TakeProfit => (currentStopLoss, e.NewPrice),
            _ => (currentStopLoss, currentTakeProfit)
        };
    }

    /// <summary>
    /// Sends the stops a drag asks for: the position's SL/TP order is created or updated on the
    /// server. Returns false when nothing was sent or the server refused.
    /// </summary>
    public static async Task<bool> ApplyDragAsync(PositionLineDragCompletedEventArgs e)
    {
        if (e.IsPendingOrder || e.NewPrice <= 0 || Math.Abs(e.NewPrice - e.OriginalPrice) < double.Epsilon && !e.IsCreatingNewLine)
            return false;
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return false;

        var ticket = new TicketId(e.Ticket);
        var position = PositionLineService.Instance.Positions?.FirstOrDefault(p => p.Ticket == ticket);
        var existing = (await client.Trading.GetAllSLTPOrdersAsync())?.Data?.FirstOrDefault(o => o.PositionId == ticket);
        double? currentSl = existing?.StopLoss ?? position?.StopLossValue;
        double? currentTp = existing?.TakeProfit ?? position?.TakeProfitValue;
        var (sl, tp) = ResolveStops(e, currentSl, currentTp);
        double amount = position?.Lots ?? existing?.Amount ?? 0;
        if (amount <= 0)
        {
            var cached = client.Trading.GetCachedPositions()?.FirstOrDefault(p => p.Id == ticket);
            amount = cached?.Amount ?? 0;
        }

        ApiResponse<SLTPOrder> response = existing == null
            ? await client.Trading.CreateSLTPOrderAsync(ticket, amount, sl, tp)
            : await client.Trading.UpdateSLTPOrderAsync(existing.Id, amount, sl, tp);
        PositionLineService.Instance.RequestTradePanelRefresh();
        return response?.Success == true;
    }

    /// <summary>Closes the position of a double-clicked position line.</summary>
    public static async Task<bool> CloseAsync(ulong ticket)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return false;
        var response = await client.Trading.ClosePositionAsync(new TicketId(ticket));
        PositionLineService.Instance.RequestTradePanelRefresh();
        return response?.Success == true;
    }
}
