/*
 * Closes all open positions with one server batch call and deletes single pending orders, logging
 * each outcome to the trading journal. The close-all path takes a snapshot of the positions and
 * sends the batch for the session account. Once the server accepts, it fetches the server's open
 * positions to count which snapshot tickets are gone, plays a sound and starts a position refresh
 * without awaiting it. The delete path checks the trade validator, finds the order in the server's
 * pending list by ticket, deletes it by the server's id and removes its view model on the UI
 * thread. Failures go to the journal or the trade-operation guard instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Infrastructure.Session;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel
    {
        /// <summary>
        /// Closes every open position with one batch request to the server, then reports which of
        /// them the server no longer holds.
        /// </summary>
        public async Task CloseAllPositionsAsync()
        {
            try
            {
                // Copying to a list fixes which positions are closed and counted, so changes to
                // Positions during the awaits below do not affect the tally; an empty snapshot
                // returns before any request or journal entry.
                var positions = Positions.ToList();
                if (positions.Count == 0)
                    return;

                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.Trading, "Close All aborted: client not initialized");
                    return;
                }

                var accountId = SessionContextManager.Instance.AccountId;
                int count = positions.Count;
                Journal.Add(JournalSource.Trading, $"Close All: sending the batch close of {count} positions");

                var approvalWatch = Stopwatch.StartNew();
                bool approved = false;
                string message = null;
                try
                {
                    var response = await client.Trading.CloseAllMarketOrdersBatchAsync(accountId);
                    // A null response counts as a rejection, with a null message passed on to the
                    // guard.
                    approved = response?.Success ?? false;
                    message = response?.Message;
                }
                catch (Exception ex)
                {
                    // An exception from the batch call goes to the guard, and no result check,
                    // sound or refresh follows.
                    approvalWatch.Stop();
                    TradeOperationGuard.ReportException("Close All Positions", true, ex);
                    return;
                }
                approvalWatch.Stop();

                if (!approved)
                {
                    TradeOperationGuard.ReportResult("Close All Positions", true, false, message, $"Server rejected closing {count} positions");
                    return;
                }

                Journal.Add(JournalSource.Trading, $"✅ Server accepted Close All for {count} positions in {approvalWatch.Elapsed.TotalMilliseconds:F3}ms");

                var closeWatch = Stopwatch.StartNew();
                // The batch has closed them on the server: a position is closed when the server no
                // longer lists it.
                var stillOpen = (await client.Trading.GetAllPositionsFromApiAsync())?.Data?.Select(p => p.Id).ToHashSet() ?? new();
                // If the position fetch returns no data, stillOpen is empty and every snapshot
                // position counts as closed; for example, 5 positions with 2 tickets still listed
                // by the server give 3 closed and 2 failed.
                bool[] results = positions.Select(p => !stillOpen.Contains(p.Ticket)).ToArray();
                closeWatch.Stop();

                int closed = results.Count(r => r);
                int failed = results.Length - closed;
                Journal.Add(JournalSource.Trading,
                    $"✅ Close All complete: {closed}/{count} closed in {closeWatch.Elapsed.TotalMilliseconds:F3}ms" + (failed > 0 ? $", {failed} failed" : ""));

                try
                {
                    SoundService.Instance.PlaySound(SoundType.PositionClose);
                }
                catch
                {
                }

                // The refresh is started and not awaited, so this method returns before the list
                // reloads, and errors from the refresh are not caught by the handler below.
                _ = RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Trading, "Failed to close all positions: " + ex.Message);
            }
        }

        private async Task DeletePendingOrderAsync(PendingOrderViewModel orderViewModel)
        {
            if (orderViewModel == null)
                return;

            // When the validator denies the operation, this method returns without writing its own
            // journal entry.
            if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(orderViewModel.SymbolId, TradeOperation.DeletePending, 0d, orderViewModel.Symbol, true))
                return;

            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.Trading, "Cannot delete order: Client not initialized");
                    return;
                }

                var ordersResponse = await client.Trading.GetAllPendingOrdersAsync();
                // Server ids and view-model tickets are compared by their string forms, so they
                // match even when their numeric types differ.
                var pendingOrder = ordersResponse?.Data?.FirstOrDefault(o => o.Id.ToString() == orderViewModel.Ticket.ToString());
                if (pendingOrder == null)
                {
                    Journal.Add(JournalSource.Trading, $"❌ Pending order #{orderViewModel.Ticket} ({orderViewModel.Symbol}) not found");
                    return;
                }

                // The delete request uses the id from the server's order, not the view-model
                // ticket.
                var result = await client.Trading.DeletePendingOrderAsync(pendingOrder.Id);
                if (result?.Success == true)
                {
                    Journal.Add(JournalSource.Trading, $"✅ Deleted pending order: {orderViewModel.Symbol} {orderViewModel.Type} #{orderViewModel.Ticket}");
                    // The view model is removed only after a successful delete, and the removal is
                    // dispatched to the Avalonia UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => PendingOrders.Remove(orderViewModel));
                }
                else
                {
                    Journal.Add(JournalSource.Trading, $"❌ Failed to delete pending order #{orderViewModel.Ticket}: {result?.Message}");
                }
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.Trading, $"❌ Exception deleting pending order #{orderViewModel.Ticket}: {ex.Message}");
            }
        }
    }
}
