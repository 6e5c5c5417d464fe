using System;
using System.Collections.ObjectModel;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

/// <summary>
/// Meeting point of the trade panel and the views that draw or list its positions: the panel
/// publishes its rows and its changes here, and any view can ask the panel to reload from the
/// server.
/// </summary>
public sealed class PositionLineService
{
    public static PositionLineService Instance { get; } = new();

    private PositionLineService()
    {
    }

    /// <summary>The trade panel's open positions (its own collection).</summary>
    public ObservableCollection<PositionViewModel>? Positions { get; set; }

    /// <summary>Raised when a view asks the trade panel to reload positions and orders.</summary>
    public event Action? OnTradePanelRefreshRequested;

    public event Action? PositionsUpdated;
    public event Action? PendingOrdersUpdated;
    public event Action<string, double, bool, double, TicketId>? TradeOpened;
    public event Action<string, double, bool, TicketId>? TradeClosed;

    public void RequestTradePanelRefresh() => OnTradePanelRefreshRequested?.Invoke();

    public void NotifyPositionsUpdated() => PositionsUpdated?.Invoke();

    public void ForcePositionsUpdatedImmediate() => PositionsUpdated?.Invoke();

    public void NotifyPendingOrdersUpdated() => PendingOrdersUpdated?.Invoke();

    public void NotifyTradeOpenedForHistory(string symbol, double price, bool isBuy, double volume, TicketId ticket)
        => TradeOpened?.Invoke(symbol, price, isBuy, volume, ticket);

    public void NotifyTradeClosedForHistory(string symbol, double price, bool wasBuy, TicketId ticket)
        => TradeClosed?.Invoke(symbol, price, wasBuy, ticket);
}
