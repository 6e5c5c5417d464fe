/*
 * Runs the trade panel's hedging actions and fills in stop-loss and take-profit values. One action
 * opens an opposite-side market order against a position. Another closes a position against an
 * opposite one with a close-by-hedge request, and a third pairs every buy with every sell on a
 * symbol. Each action first asks the trade request validator, then needs the shared client. It
 * then writes to the journal, plays a sound, and on success starts a positions refresh from the
 * API. Volumes come from each position's string Volume, parsed with invariant culture, and
 * unparsable text counts as zero. Stop-loss and take-profit fields are copied onto positions from
 * the cached raw SL/TP orders and formatted to the symbol's digits.
 */
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using GARVARIA.Application.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Domain.Journal;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;
using BriveTra.Client.TradeClient;

namespace GARVARIA.UI.ViewModels;


/// <summary>
/// ViewModel for the trade panel that displays live positions and pending orders.
/// </summary>
public partial class TradePanelViewModel : ObservableObject
{
    /// <summary>
    /// Opens an opposite-side market order on the same symbol as the given position
    /// with the same volume, which nets out the underlying position.
    /// </summary>
    public async Task HedgePositionAsync(PositionViewModel position)
    {
        try
        {
            // Invariant culture makes "0.5" parse the same under any user locale. Unparsable text
            // becomes 0, so the validator still receives a number.
            if (!double.TryParse(position.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var volume))
                volume = 0;
            // The validator checks the opposite operation, so a buy position is checked as
            // OpenSell and a sell as OpenBuy. A false result ends the method here without a
            // journal entry from this method.
            if (!await Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, position.IsBuy ? Services.Trading.TradeOperation.OpenSell : Services.Trading.TradeOperation.OpenBuy, volume, position.Symbol))
                return;

            // The client is read only after validation passes, and a missing client aborts with a
            // journal entry instead of an exception.
            var client = BriveTraClientService.Instance.Client;
            if (client == null)
            {
                Journal.Add(JournalSource.UI, "Hedge Position aborted: client not initialized");
                return;
            }

            // This parse also rejects a zero or negative result, so "0", "-1" or "abc" are logged
            // and aborted before any order is built.
            if (!double.TryParse(position.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out volume) || volume <= 0)
            {
                Journal.Add(JournalSource.UI, $"Hedge Position aborted: invalid volume '{position.Volume}'");
                return;
            }

            // The hedge always takes the side opposite the position: a buy position produces a
            // Sell order.
            var side = position.IsBuy ? EnSideType.Sell : EnSideType.Buy;
            Journal.Add(JournalSource.UI, $"Hedge Position requested for {position.Symbol} {side} x{volume} (source #{position.Ticket})");

            // The order comment records the source ticket, and the account id comes from the
            // current session context.
            var request = new NewMarketOrderRequest(
                side,
                volume,
                position.SymbolId,
                comment: $"Hedge of {position.Ticket}")
            {
                AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId
            };

            var response = await client.Trading.OpenMarketOrderAsync(request);
            string failure;
            // The guard decides whether the response counts as accepted and returns the failure
            // text through the out parameter. response.Data.Id is read only on the accepted path.
            if (MarketOrderResponseGuard.IsAccepted(response, "Hedge Position", out failure, volume: volume))
            {
                Journal.Add(JournalSource.UI, $"✅ Hedge Position succeeded for {position.Symbol} {side} x{volume}, Ticket={response.Data.Id}");

                // Play position open sound
                try { Services.SoundService.Instance.PlaySound(Services.SoundType.PositionOpen); } catch { }

                // The refresh is started without being awaited, so the method returns while
                // positions reload.
                RefreshPositionsFromApiAsync();
                return;
            }

            var failureMessage = failure;
            Journal.Add(JournalSource.UI, $"❌ Hedge Position failed for {position.Symbol}: {failureMessage}");

            // Play error sound
            try { Services.SoundService.Instance.PlaySound(Services.SoundType.Error); } catch { }

            // A rejected hedge is raised to the caller. The catch below also logs it, so a
            // rejection produces both journal entries before the exception propagates.
            throw new InvalidOperationException($"Hedge Position failed: {failureMessage}");
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.UI, $"Failed to hedge position: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Pairs this position with an opposite-side position on the same symbol and closes
    /// both with a single market-by-hedge order. Picks the opposite-side position with
    /// the largest volume so the hedge swallows as much of the source as possible.
    /// Partial fillings are allowed: only the smaller of the two volumes is hedged out.
    /// </summary>
    public async Task CloseByHedgeAsync(PositionViewModel position)
    {
        try
        {
            // Volume 0 is passed because the hedged amount is not known until an opposite position
            // is found.
            if (!await Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(position.SymbolId, Services.Trading.TradeOperation.CloseByHedge, 0, position.Symbol))
                return;

            var client = BriveTraClientService.Instance.Client;
            if (client == null)
            {
                Journal.Add(JournalSource.UI, "Close By Hedge aborted: client not initialized");
                return;
            }

            // Find the opposite-side position with the largest volume on the same symbol.
            var opposite = Positions
                .Where(p => p.SymbolId == position.SymbolId && p.Ticket != position.Ticket && p.IsBuy != position.IsBuy)
                .OrderByDescending(p => { double v; return double.TryParse(p.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; })
                .FirstOrDefault();

            // A candidate must share the SymbolId, have a different ticket and the opposite IsBuy.
            // Unparsable volumes rank as 0, so they sort last.
            if (opposite == null)
            {
                Journal.Add(JournalSource.UI, $"Close By Hedge skipped: no opposite position for {position.Symbol} #{position.Ticket}");
                return;
            }

            double sourceVolume;
            if (!double.TryParse(position.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out sourceVolume))
                sourceVolume = 0;

            double oppositeVolume;
            if (!double.TryParse(opposite.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out oppositeVolume))
                oppositeVolume = 0;

            // For example, a source of 1.0 against an opposite of 0.3 gives amount 0.3, and 0.7 of
            // the source stays open. An unparsable source volume gives amount 0, which aborts.
            double amount = Math.Min(sourceVolume, oppositeVolume);
            if (amount <= 0)
            {
                Journal.Add(JournalSource.UI, $"Close By Hedge aborted: invalid amount ({amount})");
                return;
            }

            Journal.Add(JournalSource.UI, $"Close By Hedge: pairing #{position.Ticket} with #{opposite.Ticket} on {position.Symbol} ({amount})");

            var response = await client.Trading.CloseByHedge(new CloseMarketOrdersByHedgeRequest
            {
                FirstPositionId = position.Ticket,
                SecondPositionId = opposite.Ticket,
                Amount = amount
            });

            // A null response counts as a failure, and its message falls back to "Unknown error".
            if (response?.Success == true)
            {
                Journal.Add(JournalSource.UI, $"✅ Close By Hedge succeeded for #{position.Ticket} ⇄ #{opposite.Ticket}");
                
                // Play position close sound
                try { Services.SoundService.Instance.PlaySound(Services.SoundType.PositionClose); } catch { }
                
                RefreshPositionsFromApiAsync();
                return;
            }

            var failureMessage = response?.Message ?? "Unknown error";
            Journal.Add(JournalSource.UI, $"❌ Close By Hedge failed: {failureMessage}");

            // Play error sound
            try { Services.SoundService.Instance.PlaySound(Services.SoundType.Error); } catch { }
        }
        catch (Exception ex)
        {
            // Unlike HedgePositionAsync, exceptions end here after logging and are not rethrown.
            Journal.Add(JournalSource.UI, $"Failed to close by hedge: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds every open position on a single symbol that belongs to the given panel and
    /// closes each one with a market-by-hedge order paired against an opposite-side position.
    /// </summary>
    public async Task CloseAllByHedgeForSymbolAsync(SymbolId symbolId)
    {
        try
        {
            // No symbol name is passed to the validator here, only the id.
            if (!await Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(symbolId, Services.Trading.TradeOperation.CloseByHedge, 0))
                return;

            var client = BriveTraClientService.Instance.Client;
            if (client == null)
            {
                Journal.Add(JournalSource.UI, "Close All By Hedge aborted: client not initialized");
                return;
            }

            // ToList takes a snapshot, so changes to Positions during the awaits below do not
            // alter the pairing.
            var symbolPositions = Positions.Where(p => p.SymbolId == symbolId).ToList();
            if (symbolPositions.Count == 0)
                return;

            // The symbol name used in messages comes from the first matching position.
            var symbolName = symbolPositions[0].Symbol;

            // Each entry keeps the ticket and the parsed volume. Zero or unparsable volumes are
            // dropped, so every remaining entry is positive.
            var buys = symbolPositions.Where(p => p.IsBuy)
                .Select(p => (p.Ticket, volume: double.TryParse(p.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0.0))
                .Where(t => t.Item2 > 0)
                .ToList();

            var sells = symbolPositions.Where(p => !p.IsBuy)
                .Select(p => (p.Ticket, volume: double.TryParse(p.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0.0))
                .Where(t => t.Item2 > 0)
                .ToList();

            // Pairing needs at least one positive-volume position on each side.
            if (buys.Count == 0 || sells.Count == 0)
            {
                Journal.Add(JournalSource.UI, $"Close All By Hedge skipped on {symbolName}: no opposite-side positions");
                return;
            }

            Journal.Add(JournalSource.UI, $"Close All By Hedge on {symbolName}: pairing {buys.Count} buy(s) with {sells.Count} sell(s)");

            int pairsExecuted = 0;
            int pairsFailed = 0;

            // Pair the biggest buy with the biggest sell first so partial fillings are
            // dispatched before the remainder of each individual position is closed.
            buys = buys.OrderByDescending(t => t.Item2).ToList();
            sells = sells.OrderByDescending(t => t.Item2).ToList();

            // Greedy two-pointer walk over both lists sorted by volume. For example, buys [2.0,
            // 0.5] and sells [1.5, 1.0] first pair 1.5, leaving buy 0.5 and moving to the next
            // sell. Then 0.5 leaves sell 0.5 and moves to the next buy, and the last 0.5 pair ends
            // the loop after three requests. Volume left on one side once the other side is
            // exhausted stays open.
            int bi = 0, si = 0;
            while (bi < buys.Count && si < sells.Count)
            {
                var buy = buys[bi];
                var sell = sells[si];
                double amount = Math.Min(buy.Item2, sell.Item2);
                // A non-positive amount only advances past the exhausted side so the loop cannot
                // spin.
                if (amount <= 0)
                {
                    if (buy.Item2 <= 0) bi++;
                    if (sell.Item2 <= 0) si++;
                    continue;
                }

                // Each pair has its own try, so one failed request does not stop the remaining
                // pairs.
                try
                {
                    var response = await client.Trading.CloseByHedge(new CloseMarketOrdersByHedgeRequest
                    {
                        FirstPositionId = buy.Ticket,
                        SecondPositionId = sell.Ticket,
                        Amount = amount
                    });

                    if (response?.Success == true)
                        pairsExecuted++;
                    else
                        pairsFailed++;
                }
                catch (Exception)
                {
                    pairsFailed++;
                }

                // Both volumes are reduced whether the request succeeded or not, so a failed pair
                // is not retried and the loop always advances.
                buys[bi] = (buy.Ticket, buy.Item2 - amount);
                sells[si] = (sell.Ticket, sell.Item2 - amount);

                // Each index moves on once its position is fully consumed, and both move on when
                // the volumes were equal.
                if (buys[bi].Item2 <= 0) bi++;
                if (sells[si].Item2 <= 0) si++;
            }

            // The failed count is appended only when at least one pair failed.
            Journal.Add(JournalSource.UI, $"✅ Close All By Hedge on {symbolName}: {pairsExecuted} pair(s) succeeded" + (pairsFailed > 0 ? $", {pairsFailed} failed" : ""));

            // Play sound based on result
            try
            {
                // Any success plays the close sound and adds a warning toast if some pairs failed.
                // No successes at all shows an error toast. The surrounding try keeps a sound or
                // toast failure from skipping the refresh.
                if (pairsExecuted > 0)
                {
                    Services.SoundService.Instance.PlaySound(Services.SoundType.PositionClose);
                    if (pairsFailed > 0)
                    {
                        Services.ToastService.Instance.ShowWarning($"Close All By Hedge on {symbolName}: {pairsExecuted} pair(s) succeeded, {pairsFailed} failed", "Warning");
                    }
                }
                else
                {
                    Services.ToastService.Instance.ShowError($"Close All By Hedge on {symbolName} failed for all {pairsFailed} pair(s)", "Error");
                }
            }
            catch { }

            // The refresh runs even when every pair failed, so the panel reflects whatever the
            // server actually closed.
            RefreshPositionsFromApiAsync();
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.UI, $"Failed to close all by hedge: {ex.Message}");
            // Unexpected errors reach the user as a toast as well as the journal.
            Services.ToastService.Instance.ShowError($"Close All By Hedge failed: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Populates SL/TP display on each position by looking up cached SL/TP orders from REST API
    /// </summary>
    private void PopulateSLTPFromCachedOrders()
    {
        try
        {
            // Without cached SL/TP orders or positions there is nothing to match.
            if (_rawSltpOrders.Count == 0 || Positions.Count == 0)
                return;

            // Group SL/TP orders by PositionId (handles multiple SL/TP per position).
            var sltpByPos = _rawSltpOrders
                .GroupBy(sltp => sltp.PositionId)
                .ToDictionary(g => g.Key, g => g.First());

            int populatedCount = 0;

            // Update each position with SL/TP if available
            foreach (var pos in Positions)
            {
                // Orders are matched to positions by ticket. Positions with no entry keep whatever
                // SL/TP they already show.
                if (sltpByPos.TryGetValue(pos.Ticket, out var sltpOrder))
                {
                    // Only set SL/TP when the order actually defines a positive value.
                    // Empty SL/TP lists are displayed as empty.
                    if (sltpOrder.StopLoss.HasValue && sltpOrder.StopLoss.Value > 0)
                    {
                        pos.StopLoss = sltpOrder.StopLoss.Value;
                        pos.StopLossValue = (double)sltpOrder.StopLoss;

                        try
                        {
                            var symbolInfo = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(pos.SymbolId);
                            // Digits come from the cached symbol, falling back to the position's
                            // SymbolDigits when the client or symbol is missing. For example,
                            // 1.23456 becomes "1.23456" with 5 digits and "1.23" with 2.
                            int stopLossDigits = symbolInfo?.Digits ?? pos.SymbolDigits;
                            pos.StopLossDisplay = sltpOrder.StopLoss.Value.ToString($"F{stopLossDigits}");
                        }
                        catch
                        {
                            // If the symbol lookup throws, the position's own digit count is used
                            // instead.
                            pos.StopLossDisplay = sltpOrder.StopLoss.Value.ToString($"F{pos.SymbolDigits}");
                        }
                    }

                    // Take profit follows the same rule: only a positive value is copied, with the
                    // same digit lookup and fallback.
                    if (sltpOrder.TakeProfit.HasValue && sltpOrder.TakeProfit.Value > 0)
                    {
                        pos.TakeProfit = sltpOrder.TakeProfit.Value;
                        pos.TakeProfitValue = (double)sltpOrder.TakeProfit;

                        try
                        {
                            var symbolInfo = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(pos.SymbolId);
                            int takeProfitDigits = symbolInfo?.Digits ?? pos.SymbolDigits;
                            pos.TakeProfitDisplay = sltpOrder.TakeProfit.Value.ToString($"F{takeProfitDigits}");
                        }
                        catch
                        {
                            pos.TakeProfitDisplay = sltpOrder.TakeProfit.Value.ToString($"F{pos.SymbolDigits}");
                        }
                    }

                    // The counter increases for every matched position, even when neither value
                    // was positive.
                    populatedCount++;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures go only to the debug output, not to the journal or a toast.
            System.Diagnostics.Debug.WriteLine($"❌ Failed to populate SL/TP: {ex.Message}");
        }
    }

}
