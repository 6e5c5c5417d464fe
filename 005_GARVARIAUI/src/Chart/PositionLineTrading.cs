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
