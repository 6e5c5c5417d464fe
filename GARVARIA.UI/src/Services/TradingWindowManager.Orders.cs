using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services;

/// <summary>
/// The order window (NewTradeWindow) in its four modes: market order, pending order, modify
/// position, market execution.
/// </summary>
public sealed partial class TradingWindowManager
{
    /// <summary>
    /// The window the trade panel floats in when it has been pulled out of the main window; null
    /// while it is docked.
    /// </summary>
    public Window? TradePanelWindow =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
        .FirstOrDefault(w => w is not MainWindow && w.GetVisualDescendants().OfType<TradePanel>().Any());

    static partial void CreateOrderWindow(ref Window? window, string symbolName, SymbolId symbolId, double bidPrice, double askPrice, bool pending)
    {
        var trade = new NewTradeWindow(symbolName, symbolId, bidPrice, askPrice);
        trade.ViewModel.OrderMode = pending ? OrderMode.PendingOrder : OrderMode.Market;
        window = trade;
    }

    /// <summary>
    /// The order window in modify mode, filled from the position (SL/TP and volume).
    /// </summary>
    public Window? ShowModifyPositionWindow(PositionViewModel position)
    {
        var window = new NewTradeWindow(position.Symbol, position.SymbolId, 0, 0);
        window.ViewModel.OrderMode = OrderMode.ModifyPosition;
        window.ViewModel.LoadPosition(position);
        return Show(window);
    }

    /// <summary>
    /// The order window in market-execution mode for a symbol, side (the server's transaction type
    /// number) and volume, e.g. to execute a pending order's side and volume at market.
    /// </summary>
    public Window? ShowMarketExecution(SymbolId symbolId, int transactionTypeInt, decimal volume)
    {
        var symbolName = MarketWatchPriceLookup.Find(null, symbolId)?.Symbol ?? string.Empty;
        var window = new NewTradeWindow(symbolName, symbolId, 0, 0);
        window.ViewModel.OrderMode = OrderMode.MarketExecution;
        window.ViewModel.TransactionType = transactionTypeInt;
        window.ViewModel.Volume = (double)volume;
        return Show(window);
    }

    /// <summary>
    /// The order window for a symbol at a price and volume in the given mode; a position given
    /// with ModifyPosition fills the window from it.
    /// </summary>
    public Window? ShowNewOrder(string symbol, double price, double volume, OrderMode mode, PositionViewModel? position = null)
    {
        var window = new NewTradeWindow(symbol, position?.SymbolId ?? default, price, price);
        window.ViewModel.OrderMode = mode;
        window.ViewModel.Volume = volume;
        if (position != null)
            window.ViewModel.LoadPosition(position);
        return Show(window);
    }
}
