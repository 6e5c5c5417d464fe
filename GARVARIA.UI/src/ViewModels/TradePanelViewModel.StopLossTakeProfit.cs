/*
 * Keeps the trade panel's stop-loss and take-profit state in step with the server and with each
 * position row. SetStopLoss takes one SLTP order, puts its row view model in SLTPOrders, keeps its
 * raw copy in _rawSltpOrders, and copies its levels onto the matching position. ClearStopLossAsync
 * and ClearTakeProfitAsync mirror each other: once the validator allows the operation, each
 * fetches the server's SLTP orders, finds the position's order, and then deletes it or updates it
 * so only the other level remains. The position row is blanked on success, or when no order
 * exists, and results go to the TodaysTrades journal.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ScottPlot;
using BriveTra.Core.Models.Market.Symbols;
using GARVARIA.Domain.Journal;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

public partial class TradePanelViewModel : ObservableObject, IDisposable
{
    #region Methods
    // ========================================================================
    //                        TRADE PANEL logic UTLIITY
    // ========================================================================

    private void SetStopLoss(SLTPOrder sltp)
    {
        // Rows are matched by Ticket against the order's Id; an existing row is replaced at the
        // same index, so the list order stays fixed and the collection reports a replacement
        // rather than a new item.
        SLTPOrderViewModel existent = SLTPOrders.FirstOrDefault(s => s.Ticket == sltp.Id);
        if (existent != null)
        {
            int index = SLTPOrders.IndexOf(existent);
            SLTPOrders[index] = new SLTPOrderViewModel(sltp);
        }
        else
        {
            SLTPOrders.Add(new SLTPOrderViewModel(sltp));
        }

        // Removing any entry with the same Id before adding means this method leaves at most one
        // raw copy per Id, with the newest copy at the end of the list.
        SLTPOrder raw = _rawSltpOrders.FirstOrDefault(s => s.Id == sltp.Id);
        if (raw is not null)
            _rawSltpOrders.Remove(raw);
        _rawSltpOrders.Add(sltp);

        // Also update positions
        PositionViewModel pos = Positions.FirstOrDefault(p => p.Ticket == sltp.PositionId);
        // If no position has this PositionId, only the two order lists change.
        if (pos is not null)
        {
            // A missing or non-positive level is "not set": the position's level is cleared
            // ("-"), as the row's own clear buttons do.
            if (sltp.StopLoss.HasValue && sltp.StopLoss.Value > 0)
            {
                pos.StopLoss = sltp.StopLoss.Value;
                pos.StopLossValue = (double)sltp.StopLoss.Value;
                // Prefers the cached symbol's Digits and falls back to pos.SymbolDigits when there
                // is no client or no cached symbol; with 5 digits, 1.2345m shows as "1.23450".
                int slDigits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(pos.SymbolId)?.Digits ?? pos.SymbolDigits;
                pos.StopLossDisplay = sltp.StopLoss.Value.ToString($"F{slDigits}");
            }
            else
            {
                pos.StopLoss = 0;
                pos.StopLossValue = 0;
                pos.StopLossDisplay = "-";
            }
            // Take profit is handled separately from stop loss, so one level can be set while the
            // other is cleared.
            if (sltp.TakeProfit.HasValue && sltp.TakeProfit.Value > 0)
            {
                pos.TakeProfit = sltp.TakeProfit.Value;
                pos.TakeProfitValue = (double)sltp.TakeProfit.Value;
                int tpDigits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(pos.SymbolId)?.Digits ?? pos.SymbolDigits;
                pos.TakeProfitDisplay = sltp.TakeProfit.Value.ToString($"F{tpDigits}");
            }
            else
            {
                pos.TakeProfit = 0;
                pos.TakeProfitValue = 0;
                pos.TakeProfitDisplay = "-";
            }
        }
    }


    private async Task ClearStopLossAsync(PositionViewModel position)
    {
        // The validator runs before the try block, so an exception it throws reaches the caller
        // instead of the journal.
        if (position is null || !await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, GARVARIA.UI.Services.Trading.TradeOperation.ClearStopLoss, 0, position.Symbol, true))
            return;

        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;

            // The decision is based on the server's list, not _rawSltpOrders, and only the first
            // order for this position is used.
            var response = await client.Trading.GetAllSLTPOrdersAsync();
            var sltpOrder = response?.Data?.FirstOrDefault(s => s.PositionId == position.Ticket);

            if (sltpOrder != null)
            {
                // A null or non-positive take profit means nothing would remain after clearing the
                // stop loss, so the whole order is deleted. For example, SL 1.10 with TP null is
                // deleted, while SL 1.10 with TP 1.20 is updated to SL null and TP 1.20.
                if (sltpOrder.TakeProfit is not > 0)
                {
                    var result = await client.Trading.DeleteSLTPOrderAsync(sltpOrder.Id);
                    if (result?.Success == true)
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"✅ Stop Loss cleared for {position.Symbol} #{position.Ticket}");
                        // The bound position properties are set through the UI dispatcher.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            position.StopLoss = 0;
                            position.StopLossValue = 0;
                            position.StopLossDisplay = "-";
                        });
                    }
                    else
                    {
                        // On failure the row keeps its stop loss; the message is blank when the
                        // result is null.
                        Journal.Add(JournalSource.TodaysTrades, $"❌ Failed to clear Stop Loss for #{position.Ticket}: {result?.Message}");
                    }
                }
                else
                {
                    // Volume is parsed from its display string, so a value that isn't numeric
                    // throws, and the catch below journals it. Passing null for the stop loss
                    // clears it and keeps the existing take profit.
                    var result = await client.Trading.UpdateSLTPOrderAsync(
                        sltpOrder.Id,
                        double.Parse(position.Volume),
                        null,
                        sltpOrder.TakeProfit);

                    if (result?.Success == true)
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"✅ Stop Loss cleared for {position.Symbol} #{position.Ticket}");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            position.StopLoss = 0;
                            position.StopLossValue = 0;
                            position.StopLossDisplay = "-";
                        });
                    }
                    else
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"❌ Failed to clear Stop Loss for #{position.Ticket}: {result?.Message}");
                    }
                }
            }
            else
            {
                // With no server order there is nothing to remove, so the row is just blanked and
                // nothing is journaled.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.StopLoss = 0;
                    position.StopLossValue = 0;
                    position.StopLossDisplay = "-";
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception from the lookup, parse or request is journaled, and the row is not
            // blanked.
            Journal.Add(JournalSource.TodaysTrades, $"Error clearing Stop Loss: {ex.Message}");
        }
    }


    private async Task ClearTakeProfitAsync(PositionViewModel position)
    {
        try
        {
            // Here the validator call is inside the try block, so its exceptions are journaled
            // rather than propagated.
            if (position is null || !await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, GARVARIA.UI.Services.Trading.TradeOperation.ClearTakeProfit, 0, position.Symbol))
                return;

            var client = BriveTraClientService.Instance.Client;
            if (client == null) return;

            var response = await client.Trading.GetAllSLTPOrdersAsync();
            var sltpOrder = response?.Data?.FirstOrDefault(s => s.PositionId == position.Ticket);

            if (sltpOrder != null)
            {
                // The mirror of the stop-loss case: with no positive stop loss left, the whole
                // order is deleted rather than updated.
                if (sltpOrder.StopLoss is not > 0)
                {
                    var result = await client.Trading.DeleteSLTPOrderAsync(sltpOrder.Id);
                    if (result?.Success == true)
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"✅ Take Profit cleared for {position.Symbol} #{position.Ticket}");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            position.TakeProfit = 0;
                            position.TakeProfitValue = 0;
                            position.TakeProfitDisplay = "-";
                        });
                    }
                    else
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"❌ Failed to clear Take Profit for #{position.Ticket}: {result?.Message}");
                    }
                }
                else
                {
                    // Keeps the server's stop loss and sends null to clear the take profit.
                    var result = await client.Trading.UpdateSLTPOrderAsync(
                        sltpOrder.Id,
                        double.Parse(position.Volume),
                        sltpOrder.StopLoss,
                        null);

                    if (result?.Success == true)
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"✅ Take Profit cleared for {position.Symbol} #{position.Ticket}");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            position.TakeProfit = 0;
                            position.TakeProfitValue = 0;
                            position.TakeProfitDisplay = "-";
                        });
                    }
                    else
                    {
                        Journal.Add(JournalSource.TodaysTrades, $"❌ Failed to clear Take Profit for #{position.Ticket}: {result?.Message}");
                    }
                }
            }
            else
            {
                // No order exists for this position, so only the row's take profit is blanked.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.TakeProfit = 0;
                    position.TakeProfitValue = 0;
                    position.TakeProfitDisplay = "-";
                });
            }
        }
        catch (Exception ex)
        {
            // The row keeps its take profit when clearing fails with an exception.
            Journal.Add(JournalSource.TodaysTrades, $"Error clearing Take Profit: {ex.Message}");
        }
    }
    #endregion
}
