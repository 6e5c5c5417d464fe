/*
 * Cancels pending orders in bulk, choosing them by order-type text or by symbol, and runs two
 * one-click actions on open positions. Each delete method copies PendingOrders, filters the copy
 * and starts DeletePendingOrderAsync for every match at once. It then waits for all of them with
 * Task.WhenAll and writes a success and failure count to the Journal. Each position action first
 * asks TradeRequestValidator whether the side being opened is allowed, then needs the shared
 * BriveTra client. It sends one request, journals and sounds the outcome, and starts a positions
 * refresh that is not awaited. Exceptions raised inside each method's outer try are journaled, not
 * rethrown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.Application.Journal;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using System.Net.Http.Json;
using System.Net.Http;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel : ObservableObject
    {
        /// <summary>
        /// Delete all orders
        /// </summary>
        public async Task DeleteAllOrdersAsync()
        {
            try
            {
                // The count is journaled before the emptiness check, so with no pending orders
                // this still writes "0 total" and then returns with no summary line.
                Journal.Add(JournalSource.Connection, $"Deleting all orders ({PendingOrders.Count} total)");

                // The copy fixes the set and the total used in the summary, so the reported
                // denominator stays the same even if PendingOrders changes while the deletions are
                // awaited.
                var ordersToDelete = PendingOrders.ToList();

                if (!ordersToDelete.Any())
                    return;

                // Each async lambda starts running as ToList materialises it, so all deletions are
                // in flight together rather than one after another.
                var tasks = ordersToDelete.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        // The bare catch turns any exception into a false flag. That means
                        // Task.WhenAll does not fault and every order is counted in the summary.
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                // WhenAll returns the results in the same order as ordersToDelete.
                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                // Example: 5 orders where one deletion throws gives "Deleted 4/5 orders, 1
                // failed". With no failures the ", N failed" suffix is left out.
                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{ordersToDelete.Count} orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                // Only failures outside the per-order tasks reach here, because each task catches
                // its own exceptions.
                Journal.Add(JournalSource.Connection, $"Failed to delete all orders: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete only limit orders
        /// </summary>
        public async Task DeleteLimitOrdersAsync()
        {
            try
            {
                // Any type that mentions Stop is excluded, so "Buy Stop Limit" is left to
                // DeleteStopLimitOrdersAsync.
                var ordersToDelete = PendingOrders.Where(o =>
                    o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase) &&
                    !o.Type.Contains("Stop", StringComparison.OrdinalIgnoreCase)).ToList();

                // Unlike DeleteAllOrdersAsync, an empty selection returns here before anything is
                // journaled.
                if (!ordersToDelete.Any())
                    return;

                Journal.Add(JournalSource.Connection, $"Deleting limit orders ({ordersToDelete.Count} total)");

                // Same concurrent pattern as DeleteAllOrdersAsync: per-order exceptions become
                // false flags and do not stop the other deletions.
                var tasks = ordersToDelete.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{ordersToDelete.Count} limit orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to delete limit orders: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete only stop orders
        /// </summary>
        public async Task DeleteStopOrdersAsync()
        {
            try
            {
                // This mirrors the limit filter: "Buy Stop" matches, but "Buy Stop Limit" is
                // dropped by the Limit test. A type containing neither word is removed by none of
                // the three type-based methods, only by DeleteAllOrdersAsync.
                var ordersToDelete = PendingOrders.Where(o =>
                    o.Type.Contains("Stop", StringComparison.OrdinalIgnoreCase) &&
                    !o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)).ToList();

                if (!ordersToDelete.Any())
                    return;

                Journal.Add(JournalSource.Connection, $"Deleting stop orders ({ordersToDelete.Count} total)");
                var tasks = ordersToDelete.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{ordersToDelete.Count} stop orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to delete stop orders: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete only stop limit orders
        /// </summary>
        public async Task DeleteStopLimitOrdersAsync()
        {
            try
            {
                // Both words must appear somewhere in the type text, in any order and case. So
                // this set does not overlap the limit-only and stop-only sets.
                var ordersToDelete = PendingOrders.Where(o =>
                    o.Type.Contains("Stop", StringComparison.OrdinalIgnoreCase) &&
                    o.Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)).ToList();

                // Empty selection returns silently, with no journal entry.
                if (!ordersToDelete.Any())
                    return;

                Journal.Add(JournalSource.Connection, $"Deleting stop limit orders ({ordersToDelete.Count} total)");

                var tasks = ordersToDelete.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{ordersToDelete.Count} stop limit orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to delete stop limit orders: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete all pending orders for a specific symbol/instrument
        /// </summary>
        public async Task DeleteOrdersBySymbolAsync(SymbolId symbolId)
        {
            try
            {
                // Selection uses SymbolId, not the symbol name; the name is used below only for
                // the journal text.
                var symbolOrders = PendingOrders.Where(o => o.SymbolId == symbolId).ToList();

                if (!symbolOrders.Any())
                    return;

               // First() cannot throw here because the emptiness check above has already returned
               // for an empty list.
               string symbolName = symbolOrders.First().Symbol;
                Journal.Add(JournalSource.Connection, $"Deleting all {symbolName} orders ({symbolOrders.Count} total)");

                var tasks = symbolOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                // Example: 3 orders on the symbol, all deleted, gives "Deleted 3/3 <symbol>
                // orders" with no failure suffix.
                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{symbolOrders.Count} {symbolName} orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to delete orders by symbol: {ex.Message}");
            }
        }

        /// <summary>
        /// Delete Sell Stop orders for a specific symbol/instrument
        /// </summary>
        public async Task DeleteSellStopOrdersBySymbolAsync(SymbolId symbolId)
        {
            try
            {
                // This uses Equals rather than Contains, so the type must be exactly "Sell Stop"
                // ignoring case. "Sell Stop Limit" and "Buy Stop" are not selected.
                var sellStopOrders = PendingOrders.Where(o =>
                    o.SymbolId == symbolId &&
                    o.Type.Equals("Sell Stop", StringComparison.OrdinalIgnoreCase)).ToList();

                if (!sellStopOrders.Any())
                    return;

                // The name comes from the first matched order and is used only in the journal
                // messages.
                string symbolName = sellStopOrders.First().Symbol;

                Journal.Add(JournalSource.Connection, $"🔄 Deleting Sell Stop {symbolName} orders ({sellStopOrders.Count} total)");

                var tasks = sellStopOrders.Select(async order =>
                {
                    try
                    {
                        await DeletePendingOrderAsync(order);
                        return (success: true, ticket: order.Ticket);
                    }
                    catch
                    {
                        return (success: false, ticket: order.Ticket);
                    }
                }).ToList();

                var results = await Task.WhenAll(tasks);

                int successCount = results.Count(r => r.success);
                int failCount = results.Count(r => !r.success);

                Journal.Add(JournalSource.Connection,
                    $"✅ Deleted {successCount}/{sellStopOrders.Count} Sell Stop {symbolName} orders{(failCount > 0 ? $", {failCount} failed" : "")}");
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to delete Sell Stop orders by symbol: {ex.Message}");
            }
        }

        /// <summary>
        /// Reverses an open position by sending only its ticket to ReversePositionAsync. The parsed
        /// volume is used only by the pre-trade guard.
        /// </summary>
        public async Task InversePositionAsync(PositionViewModel position)
        {
            try
            {
                // pre-trade guard — asked about the side the reversal opens, the opposite of the position's
            if (!double.TryParse(position.Volume, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var __invVol))
                __invVol = 0;
            // If the volume text does not parse, 0 is passed to the guard. When the guard says no,
            // the method returns without writing anything to the journal itself.
            if (!await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(
                position.SymbolId,
                position.IsBuy ? GARVARIA.UI.Services.Trading.TradeOperation.OpenSell : GARVARIA.UI.Services.Trading.TradeOperation.OpenBuy,
                __invVol,
                position.Symbol))
            {
                return;
            }

                // The client is looked up after the guard, so a refused request never needs a
                // client.
                var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    // With no client nothing is sent; only this journal line records the abort.
                    Journal.Add(JournalSource.Connection, "Inverse Position aborted: client not initialized");
                    return;
                }

                Journal.Add(JournalSource.Connection, $"Inverse Position requested for {position.Symbol} #{position.Ticket}");

                // The response is read with ?. below, so a null response is handled as a failure
                // rather than throwing.
                var response = await client.Trading.ReversePositionAsync(position.Ticket);

                // Only an explicit Success of true counts. Null or false goes to the failure
                // branch, with "Unknown error" used when there is no message.
                if (response?.Success == true)
                {
                    Journal.Add(JournalSource.Connection, $"✅ Inverse Position succeeded for {position.Symbol} #{position.Ticket}");

                    // Sound errors are swallowed so they cannot send an already reported success
                    // into the outer catch as a second, failure entry.
                    try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.PositionOpen); } catch { /* ignore */ }

                    // The refresh is discarded, not awaited, so the method returns before
                    // positions reload. Faults from that task are not observed here.
                    _ = RefreshPositionsFromApiAsync();
                }
                else
                {
                    var msg = response?.Message ?? "Unknown error";
                    Journal.Add(JournalSource.Connection, $"❌ Inverse Position failed for {position.Symbol} #{position.Ticket}: {msg}");
                    // The error sound is also guarded, so playback failure cannot add a misleading
                    // "Failed to inverse position" entry.
                    try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { /* ignore */ }
                }
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Connection, $"Failed to inverse position: {ex.Message}");
            }
        }

        public async Task DoublePositionAsync(PositionViewModel position)
        {
            try
            {
                // pre-trade guard — asked about the position's own side, the side of the order sent
            double.TryParse(position.Volume, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var __dblVol);
            // The guard is given the position's own side, the side the order below is opened on.
            var __dblOp = position.IsBuy
                ? GARVARIA.UI.Services.Trading.TradeOperation.OpenBuy
                : GARVARIA.UI.Services.Trading.TradeOperation.OpenSell;
            // The TryParse result is ignored and an unparsable volume reaches the guard as 0. The
            // real volume check comes afterwards, so the guard runs before an invalid volume is
            // rejected.
            if (!await GARVARIA.UI.Services.Trading.TradeRequestValidator.Instance.EnsureAllowedAsync(
                position.SymbolId, __dblOp, __dblVol, position.Symbol))
            {
                return;
            }

                // Guarded by the trade check above, the client is only needed once the request is
                // allowed.
                var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.Connection, "Double Position aborted: client not initialized");
                    return;
                }

                // Parsing uses the invariant culture, so a decimal part needs '.' as its
                // separator. Example: "0.5" gives 0.5 and continues, while "abc", "0" or "-1"
                // abort with the journal message below.
                if (!double.TryParse(position.Volume, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var volume)
                    || volume <= 0)
                {
                    Journal.Add(JournalSource.Connection,
                        $"Double Position aborted: invalid volume '{position.Volume}'");
                    return;
                }

                // The side is taken from the position itself, so the new order adds to it rather
                // than offsetting it.
                var side = position.IsBuy ? EnSideType.Buy : EnSideType.Sell;

                Journal.Add(JournalSource.Connection,
                    $"Double Position requested for {position.Symbol} {side} x{volume}");

                // The order has the same side, amount and symbol as the position, so filling it
                // doubles the exposure, for example 0.5 Buy becomes 1.0 Buy in total. The comment
                // carries the original ticket, and the account comes from the current session.
                var request = new NewMarketOrderRequest(
                    side: side,
                    amount: volume,
                    symbolId: position.SymbolId,
                    comment: $"Doubling {position.Ticket}")
                {
                    AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId
                };

                // No ?. on response before the guard call; IsAccepted receives the raw response
                // and decides acceptance.
                var response = await client.Trading.OpenMarketOrderAsync(request);

                // FAIL-FAST: a false Success must NOT surface as a fake ✅ success.
                if (GARVARIA.UI.Services.MarketOrderResponseGuard.IsAccepted(
                        response, "Double Position", out var reason, volume: volume))
                {
                    // The ! on Data assumes Data is set whenever IsAccepted returned true.
                    Journal.Add(JournalSource.Connection,
                        $"✅ Double Position succeeded for {position.Symbol} {side} x{volume}, Ticket={response.Data!.Id}");

                    try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.PositionOpen); } catch { /* ignore */ }

                    // As in InversePositionAsync, the refresh runs unawaited and its faults are
                    // not observed here.
                    _ = RefreshPositionsFromApiAsync();
                }
                else
                {
                    // Rejected / unverified OR server-side error → error sound (never the open sound).
                    Journal.Add(JournalSource.Connection,
                        $"❌ Double Position failed for {position.Symbol}: {reason}");

                    // Swallowing the sound error keeps the failure already journaled as the only
                    // entry for this attempt.
                    try { GARVARIA.UI.Services.SoundService.Instance.PlaySound(GARVARIA.UI.Services.SoundType.Error); } catch { /* ignore */ }
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions from the guard, the order call or journaling. A rejected
                // order does not come here; it is handled by the else branch above.
                Journal.Add(JournalSource.Connection, $"Failed to double position: {ex.Message}");
            }
        }
    }
}
