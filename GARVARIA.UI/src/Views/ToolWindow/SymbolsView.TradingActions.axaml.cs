/*
 * Runs the trading controls, symbol details panel and theme refresh for the symbols view. Lot-size
 * buttons step a shared lot value, and every lot label in the trading panel then shows that value.
 * A market order from a trading card uses the same lot value. It must pass authentication, client,
 * market-closed and trading-rule checks before any request is sent, and the outcome is written to
 * the trade journal. The details panel copies values from the details view model into named
 * controls, and the theme refresh rebuilds the columns menu.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform;
using GARVARIA.Domain.Models;
using GARVARIA.UI.ViewModels;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;
using Avalonia.Threading;
using BriveTra.Core.Enums;
using BriveTra.Utilities.Helpers;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.Trading.Orders;
using System.Net.Http;
using System.Text.Json;
using ScottPlot;
using ScottPlot.Avalonia;
using AvaloniaRoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// Symbols panel for Market Watch - static list of currency pairs.
/// </summary>
public partial class SymbolsView : UserControl
{
    /// <summary>
    /// These proportions are static, so every SymbolsView instance in the process reads and writes
    /// the same values; they start at 0.2, 0.05 and 0.2.
    /// </summary>
    private static double _savedMarketWatchDockProportion = 0.2;
    private static double _savedLeftColumnProportion = 0.05;
    private static double _savedNavigatorDockProportion = 0.2;
    /// <summary>
    /// The list reference is fixed, and because it is static its entries are shared by all
    /// instances.
    /// </summary>
    private static readonly List<(global::Dock.Model.Core.IDockable Dockable, double Proportion, bool IsVisible)> _savedLayoutState = new();

    /// <summary>
    /// One-second span; as a static readonly value it is the same for every instance.
    /// </summary>
    private static readonly System.TimeSpan TypeAheadResetAfter = System.TimeSpan.FromMilliseconds(1000);

    // 12 default symbols
    private static readonly HashSet<string> DefaultSymbolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "EUR/USD", "GBP/USD", "AUD/USD", "NZD/USD", "USD/CHF", "USD/CAD", "USD/JPY",
        "DJ", "GOLD", "SILVER", "BITCOIN", "RIPPLE"
    };

    /// <summary>DataGrid header name -> icon base name (without _ON.png)</summary>
    private static readonly Dictionary<string, string> ColumnIconMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Bid"] = "bid", ["Ask"] = "ask", ["High"] = "high", ["Low"] = "low", ["Time"] = "time", ["Spread"] = "spread",
        ["Volume"] = "volume", ["Daily Change"] = "dailychange", ["Source"] = "source", ["Tick Size"] = "ticksize",
        ["Tick Value"] = "tickvalue", ["Face Value"] = "facevalue", ["Accrued Interest"] = "accruedinterest",
        ["Initial Margin"] = "initialmargin", ["Maintenance Margin"] = "maintenancemargin",
        ["Initial Buy Margin"] = "initialbuymargin", ["Initial Sell Margin"] = "initialsellmargin",
        ["Lower Limit"] = "lowerlimit", ["Upper Limit"] = "upperlimit", ["Settlement Price"] = "settlementprice",
        ["Volume High"] = "volumehigh", ["Volume Low"] = "volumelow",
        ["Deals"] = "deals", ["Deals Volume"] = "dealsvolume", ["Turnover"] = "turnover",
        ["Open Interest"] = "openinterest", ["Buy Orders"] = "buyorders", ["Buy Volume"] = "buyvolume",
        ["Sell Orders"] = "sellorders", ["Sell Volume"] = "sellvolume", ["Open Price"] = "openprice",
        ["Close Price"] = "closeprice", ["Average Weighted Price"] = "averageweightedprice",
        ["Volatility"] = "volatility", ["Theoretical Price"] = "theoreticalprice",
        ["Delta"] = "delta", ["Theta"] = "theta", ["Gamma"] = "gamma", ["Vega"] = "vega",
        ["Rho"] = "rho", ["Omega"] = "omega", ["Sensitivity"] = "sensitivity"
    };

    /// <summary>Column menu groups - separator between groups</summary>
    private static readonly string[][] ColumnMenuGroups = new[]
    {
        new[] { "Bid", "Ask", "High", "Low", "Time", "Spread" },
        new[] { "Volume", "Daily Change", "Source", "Tick Size", "Tick Value", "Face Value" },
        new[] { "Accrued Interest", "Initial Margin", "Maintenance Margin", "Initial Buy Margin", "Initial Sell Margin", "Lower Limit", "Upper Limit", "Settlement Price" },
        new[] { "Volume High", "Volume Low" },
        new[] { "Deals", "Deals Volume", "Turnover", "Open Interest", "Buy Orders", "Buy Volume", "Sell Orders", "Sell Volume", "Open Price", "Close Price", "Average Weighted Price" },
        new[] { "Volatility", "Theoretical Price", "Delta", "Theta", "Gamma", "Vega", "Rho", "Omega", "Sensitivity" }
    };

    /// <summary>
    /// The lot size never goes below 0.01; at exactly 0.01 the guard skips the whole step. The step
    /// is chosen so a decrease retraces an increase: 0.1 goes down by 0.01 to 0.09, and 1.0 goes
    /// down by 0.1 to 0.9, matching the increases 0.09 to 0.1 and 0.9 to 1.0.
    /// </summary>
    private void OnTradingLotDecrease(object? sender, AvaloniaRoutedEventArgs e)
    {
        if (_tradingLotSize > 0.01)
        {
            // Lot step logic: 0.01 step for 0.01-0.1, 0.1 step for 0.1-1, 1 step for 1+
            if (_tradingLotSize <= 0.1)
            {
                _tradingLotSize = Math.Max(0.01, _tradingLotSize - 0.01);
            }
            else if (_tradingLotSize <= 1.0)
            {
                _tradingLotSize = Math.Max(0.01, _tradingLotSize - 0.1);
            }
            else
            {
                _tradingLotSize = Math.Max(0.01, _tradingLotSize - 1);
            }
            // Rounding to two decimals removes floating-point drift from repeated 0.01 or 0.1
            // steps, which would otherwise upset the boundary comparisons on the next click.
            _tradingLotSize = Math.Round(_tradingLotSize, 2);
            UpdateAllLotSizeDisplays();
        }
    }

    /// <summary>
    /// Steps only while the lot is below 100, so 99 plus 1 reaches 100 and further clicks do
    /// nothing. Below 0.1 the step is 0.01, below 1.0 it is 0.1, and otherwise it is 1.
    /// </summary>
    private void OnTradingLotIncrease(object? sender, AvaloniaRoutedEventArgs e)
    {
        if (_tradingLotSize < 100.0)
        {
            // Lot step logic: 0.01 step for 0.01-0.1, 0.1 step for 0.1-1, 1 step for 1+
            if (_tradingLotSize < 0.1)
            {
                _tradingLotSize += 0.01;
            }
            else if (_tradingLotSize < 1.0)
            {
                _tradingLotSize += 0.1;
            }
            else
            {
                _tradingLotSize += 1;
            }
            _tradingLotSize = Math.Round(_tradingLotSize, 2);
            UpdateAllLotSizeDisplays();
        }
    }

    /// <summary>
    /// Writes the same text into every TextBlock with the TradingLotText class under TradingPanel,
    /// so several cards can show one shared lot. Does nothing before TradingPanel exists.
    /// </summary>
    private void UpdateAllLotSizeDisplays()
    {
        if (TradingPanel == null)
            return;
    
        // The "0.##" format drops trailing zeros: 0.5 shows "0.5", 2 shows "2", and 0.05 shows
        // "0.05". It uses the current culture, so the decimal separator follows the user's locale.
        var lotText = _tradingLotSize.ToString("0.##");
    
        // Find ALL TextBlock children in TradingPanel visual tree
        foreach (var textBlock in TradingPanel.GetVisualDescendants().OfType<TextBlock>())
        {
            if (textBlock.Classes.Contains("TradingLotText"))
            {
                textBlock.Text = lotText;
            }
        }
    }

    // Cleanup method for panel (disconnect trading logic)
    private void CleanupTradingPanel()
    {
        // Only the active flag and current symbol are reset; the lot size keeps its value.
        _tradingPanelActive = false;
        _tradingCurrentSymbol = null;
    }

    /// <summary>
    /// The checks run in a fixed order: authentication, then client, then market-closed guard, then
    /// trading rules. Sending happens only after all of them pass. Sound calls wrapped in empty
    /// try/catch blocks cannot let a sound failure escape the method.
    /// </summary>
    private async global::System.Threading.Tasks.Task ExecuteTradingCardOrderAsync(MarketSymbol symbol, BriveTra.Core.Enums.EnSideType side)
    {
        string sideName = side == BriveTra.Core.Enums.EnSideType.Buy ? "Buy" : "Sell";

        // Guard: Check authentication before placing market order
        var authService = Infrastructure.Services.AuthenticationService.Instance;
        // Both an authenticated state and a current client are required, because the client's Id
        // is read later for the journal line.
        if (!authService.IsAuthenticated || authService.CurrentClient == null)
        {
            try { UI.Services.SoundService.Instance.PlaySound(UI.Services.SoundType.TradeRejected); } catch { }
            return;
        }

        var client = Infrastructure.Services.BriveTraClientService.Instance.Client;
        if (client == null)
        {
            try { UI.Services.SoundService.Instance.PlaySound(UI.Services.SoundType.TradeRejected); } catch { }
            return;
        }

        // The side is passed as "BUY" or "SELL", and false for the stop-loss flag. A blocked
        // result returns without playing a sound here.
        if (await UI.Services.MarketClosedGuard.IsBlockedAsync(
            symbol.SymbolId, symbol.Bid, symbol.Ask,
            sideName.ToUpperInvariant(),
            false, // sl
            symbol.Symbol))
        {
            return;
        }

        // Use trading panel lot size; enforced by symbol's allowed volume range.
        double volume = _tradingLotSize;

        // When validation fails, tradeReject carries the reason handed to RaiseRejection at the
        // end of the method.
        if (UI.Services.SymbolTradingRules.TryValidate(symbol.SymbolId, volume, side, out var tradeReject))
        {
            try
            {
                var request = new NewMarketOrderRequest(
                    side,
                    volume,
                    symbol.SymbolId,
                    "");

                var response = await client.Trading.OpenMarketOrderAsync(request);
                // Rejections found by the response guard are journaled and end the method without
                // the rejection sound. Only responses the guard accepts reach the Success check
                // below.
                if (!UI.Services.MarketOrderResponseGuard.IsAccepted(response, sideName, out var orderReject, volume: volume))
                {
                    Application.Journal.Journal.Add(JournalSource.Trade, $"{sideName} rejected: Symbol={symbol.SymbolId}, Amount={volume}, Reason={orderReject}");
                    return;
                }
                if (response.Success)
                {
                    // The journaled price is the symbol's quote at logging time, Ask for a buy and
                    // Bid for a sell, not a price read from the response.
                    double price = side == BriveTra.Core.Enums.EnSideType.Buy ? symbol.Ask : symbol.Bid;
                    var msg = $"Open {sideName}: Account={authService.CurrentClient.Id}, Symbol={symbol.SymbolId}, Amount={volume}, Price={price}, Ticket={response.Data.Id}";
                    Application.Journal.Journal.Add(JournalSource.Trade, msg);

                    UI.Services.SoundService.Instance.PlaySound(UI.Services.SoundType.PositionOpen);

                    // The refresh request is queued on the UI thread, so it runs there after this
                    // handler's current work.
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Trigger immediate position refresh to show new position line
                        Services.PositionLineService.Instance.RequestTradePanelRefresh();
                    });
                }
                else
                {
                    // Used when the guard accepted the response but Success is false; the server
                    // message becomes the journaled reason.
                    Application.Journal.Journal.Add(JournalSource.Trade, $"{sideName} rejected: Symbol={symbol.SymbolId}, Amount={volume}, Reason={response.Message}");

                    try { UI.Services.SoundService.Instance.PlaySound(UI.Services.SoundType.TradeRejected); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building or sending the request are journaled with their message
                // and are not rethrown.
                Application.Journal.Journal.Add(JournalSource.Trade, $"{sideName} failed: Symbol={symbol.SymbolId}, Amount={volume}, Error={ex.Message}");

                try { UI.Services.SoundService.Instance.PlaySound(UI.Services.SoundType.TradeRejected); } catch { }
                return;
            }
        }
        else
        {
            Services.SymbolTradingRules.RaiseRejection(tradeReject!, symbol.Symbol);
            return;
        }
    }

    /// <summary>
    /// Returns the MarketSymbol bound to the sending control's DataContext, or null when the sender
    /// is not a Control or is bound to something else.
    /// </summary>
    private static MarketSymbol? GetSymbolFromSender(object? sender)
    {
        if (sender is Control c && c.DataContext is MarketSymbol row)
            return row;
        return null;
    }

    private void RefreshThemedElements()
    {
        // The highlight-search theme is applied only while that panel is visible; the columns menu
        // is rebuilt on every call.
        if (HighlightSearchPanel is { IsVisible: true })
        {
            ApplyHighlightSearchTheme();
        }
        BuildColumnsMenuWithIcons();
    }

    /// <summary>
    /// Each control is null-checked, so the method can run before all named controls are available.
    /// </summary>
    private void UpdateDetailsPanel()
    {
        // Update symbol and flag images
        if (DetailsHeaderSymbolText != null)
            DetailsHeaderSymbolText.Text = _detailsViewModel.SymbolHeaderText;
        
        if (DetailsBaseFlagImage != null)
        {
            DetailsBaseFlagImage.Source = _detailsViewModel.BaseFlagImage;
            DetailsBaseFlagImage.IsVisible = _detailsViewModel.HasFlagImages;
        }
        
        if (DetailsQuoteFlagImage != null)
        {
            DetailsQuoteFlagImage.Source = _detailsViewModel.QuoteFlagImage;
            DetailsQuoteFlagImage.IsVisible = _detailsViewModel.HasFlagImages;
        }
        
        // Prices show the digits of the symbol the panel follows, as the Ticks tab does.
        var digits = _detailsSymbol?.Digits ?? 5;
        if (DetailsBidValue != null)
            DetailsBidValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.BidPrice, digits);
        if (DetailsBidHighValue != null)
            DetailsBidHighValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.BidHigh, digits);
        if (DetailsBidLowValue != null)
            DetailsBidLowValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.BidLow, digits);
        
        if (DetailsAskValue != null)
            DetailsAskValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.AskPrice, digits);
        if (DetailsAskHighValue != null)
            DetailsAskHighValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.AskHigh, digits);
        if (DetailsAskLowValue != null)
            DetailsAskLowValue.Text = ConversionHelper.FormatPrice(_detailsViewModel.AskLow, digits);
        
        if (DetailsDailyChangeValue != null)
            DetailsDailyChangeValue.Text = $"% {_detailsViewModel.DailyChangePercent.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Any exception from repositioning the tick price labels is swallowed, so callers never see it
    /// fail.
    /// </summary>
    private void SafeUpdateTicksPriceLabelPositions()
    {
        try
        {
            UpdateTicksPriceLabelPositions();
        }
        catch
        {
        }
    }
}
