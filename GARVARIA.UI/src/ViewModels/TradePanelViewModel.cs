using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BriveTra.Client.Session;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using BriveTra.Account.Parameters;

namespace GARVARIA.UI.ViewModels
{
    public partial class TradePanelViewModel : ObservableObject, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Manually refreshes all trading data from the API.
        /// </summary>
        private async Task RefreshAllDataAsync()
        {
            // Returns quietly when no client exists yet, and swallows any failure, so a manual
            // refresh never surfaces an error to the caller.
            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    return;
                }

                // Refresh all trading data in parallel
                await Task.WhenAll(
                    RefreshPositionsFromApiAsync(),
                    RefreshPendingOrdersFromApiAsync(),
                    RefreshSLTPOrdersFromApiAsync()
                );
            }
            catch (Exception)
            {
            }
        }        /// <summary>
        /// Clears all UI collections and resets loaded flags.
        /// Called immediately when logout begins to ensure empty state is shown.
        /// </summary>
        private void ClearAllData()
        {
            try
            {
                // The collections are cleared later on the UI thread, but the loaded flags below
                // are reset straight away, so the flags read false before the rows are actually
                // gone.
                Dispatcher.UIThread.Post(() =>
                {
                    Positions.Clear();
                    PendingOrders.Clear();
                    SLTPOrders.Clear();
                    ResetFooterValues();
                });

                // These are reset outside the posted block, so they are written on the caller's
                // thread.
                _positionsLoaded = false;
                _ordersLoaded = false;
                _sltpLoaded = false;
                _initialDataLoaded = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads initial data from API (called by MainWindow before showing the window)
        /// </summary>

        public async Task LoadInitialDataAsync()
        {
            // Unauthenticated sessions and a missing client both exit early; only a missing client
            // writes to the journal.
            try
            {
                if (!AuthenticationService.Instance.IsAuthenticated)
                {
                    return;
                }

                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.UI, "TradePanel: Client not initialized");
                    return;
                }

                // Start the three fetches in parallel — they hit independent endpoints, so
                // running them sequentially was just adding 2x network latency on every
                // account switch. Each still publishes its own retry/empty-state logic.
                var positionsTask  = LoadPositionsWithRetryAsync(client);
                var ordersTask     = LoadPendingOrdersWithRetryAsync(client);
                var sltpTask       = LoadSLTPOrdersWithRetryAsync(client);
                // Each loader catches its own failures and at worst leaves an empty list, so this
                // await only throws for errors outside the retry loops.
                await Task.WhenAll(positionsTask, ordersTask, sltpTask);

                // Update positions isAdvanced flag (fire-and-forget - doesn't block UI)
                _ = UpdatePositionsFromSltpOrders();

                // Then update UI (faster)
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Update footer info after loading positions
                    UpdateFooterInfoFromCurrentPositions();
                    // Raised explicitly so bindings re-read the collections after the batch of
                    // loads, including collections a failed load left empty.
                    OnPropertyChanged(nameof(Positions));
                    OnPropertyChanged(nameof(PendingOrders));
                    OnPropertyChanged(nameof(SLTPOrders));
                });
            }
            catch (Exception ex)
            {
                // Critical error - still log it
                Journal.Add(JournalSource.UI, $"Failed to load TradePanel data: {ex.Message}");
            }
        }


        /// <summary>
        /// Makes at most three attempts with RetryDelayMs between them, so there are at most two
        /// delays. After the third failure the flag is still set and the list is left empty rather
        /// than showing an error.
        /// </summary>
        private async Task LoadSLTPOrdersWithRetryAsync(BriveTraClient client)
        {
            int attempt = 1;
            while (attempt <= 3)
            {
                try
                {
                    await LoadSLTPOrdersAsync(client);
                    // Set only after a load that did not throw. A null or empty response also
                    // counts as success here, because LoadSLTPOrdersAsync returns without
                    // throwing.
                    _sltpLoaded = true;
                    break;
                }
                catch (Exception exSltp)
                {
                    _ = exSltp;
                    if (attempt < 3)
                    {
                        // No delay after the last attempt; the else branch runs instead.
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        _sltpLoaded = true;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            SLTPOrders.Clear();
                        });
                    }
                }
                // Also runs after the final failure, which moves attempt to 4 and ends the loop.
                attempt++;
            }
        }

        /// <summary>
        /// Loads SL/TP orders from API and populates UI
        /// </summary>

        private async Task LoadSLTPOrdersAsync(BriveTraClient client)
        {
            try
            {
                ApiResponse<System.Collections.Generic.IEnumerable<BriveTra.Core.Models.Trading.Orders.SLTPOrder>>? allSLTPOrders = await client.Trading.GetAllSLTPOrdersAsync();

                // A null response, null Data and an empty list are all handled the same way: both
                // the UI list and the raw cache are emptied.
                if (allSLTPOrders?.Data == null || !allSLTPOrders.Data.Any())
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SLTPOrders.Clear();
                        _rawSltpOrders.Clear();
                    });
                    return;
                }

                // Keep raw orders for other methods
                _rawSltpOrders = allSLTPOrders.Data.ToList();

                // Create UI view models
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Data is enumerated a second time here, on the UI thread. The ToList above
                    // does not feed this call.
                    UpdateSLTPOrdersUI(allSLTPOrders.Data);
                });
            }
            catch (Exception exSltp)
            {
                _ = exSltp;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SLTPOrders.Clear();
                    _rawSltpOrders.Clear();
                });
                // Rethrown after clearing so the retry wrapper sees the failure and counts the
                // attempt.
                throw;
            }
        }

        private void UpdateSLTPOrdersUI(System.Collections.Generic.IEnumerable<BriveTra.Core.Models.Trading.Orders.SLTPOrder> orders)
        {
            try
            {
                // This is a full rebuild: every row is replaced, so per-row view state is not
                // carried over between loads.
                SLTPOrders.Clear();
                foreach (var order in orders)
                {
                    SLTPOrders.Add(new SLTPOrderViewModel(order));
                }

                OnPropertyChanged(nameof(SLTPOrders));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates the isAdvanced flag of positions on the UI thread
        /// </summary>

        private async Task UpdatePositionsFromSltpOrders()
        {
            // Despite the name, this pass does not read the SL/TP orders. The flag depends only on
            // whether the position's ticket is valid.
            try
            {
                // Post to dispatcher to avoid blocking UI
                Dispatcher.UIThread.Post(() =>
                {
                    // Applying isAdvanced flags to all positions
                    foreach (var position in Positions)
                    {
                        // The flag is recomputed for every row, so a row marked earlier is cleared
                        // again once its ticket is valid.
                        bool shouldBeAdvanced = false;
                        
                        // Any value of ticket 0 will mark the position as advanced.
                        if (!position.Ticket.IsValid)
                        {
                            shouldBeAdvanced = true;
                        }

                        if (shouldBeAdvanced)
                        {
                            position.IsAdvanced = true;
                        }
                        else
                        {
                            position.IsAdvanced = false;
                        }
                    }

                });

                // Immediately return after posting - don't wait for execution
                await Task.CompletedTask;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads positions from API with automatic retry
        /// Marks data as loaded even when all internal retries fail
        /// </summary>
        private async Task LoadPositionsWithRetryAsync(BriveTraClient client)
        {
            // Same three-attempt pattern as the SL/TP loader. The flag is set even after all
            // attempts fail, so the panel shows an empty table instead of a loading state.
            int attempt = 1;
            while (attempt <= 3)
            {
                try
                {
                    await LoadPositionsAsync(client);
                    _positionsLoaded = true;
                    break;
                }
                catch (Exception exPositions)
                {
                    _ = exPositions;
                    if (attempt < 3)
                    {
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        _positionsLoaded = true; // Mark as loaded even if failed to avoid confusing error state
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            Positions.Clear();
                        });
                    }
                }
                attempt++;
            }
        }

        /// <summary>
        /// Loads pending orders from API with automatic retry
        /// </summary>
        private async Task LoadPendingOrdersWithRetryAsync(BriveTraClient client)
        {
            // Same three-attempt pattern. After the final failure the list is emptied and the flag
            // is still set to true.
            int attempt = 1;
            while (attempt <= 3)
            {
                try
                {
                    await LoadPendingOrdersAsync(client);
                    _ordersLoaded = true;
                    break;
                }
                catch (Exception exOrders)
                {
                    _ = exOrders;
                    if (attempt < 3)
                    {
                        await Task.Delay(RetryDelayMs);
                    }
                    else
                    {
                        _ordersLoaded = true; // Mark as loaded but add empty state
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            PendingOrders.Clear();
                        });
                    }
                }
                attempt++;
            }
        }

        /// <summary>
        /// Subscribes to ManagerEventBus static events published by ConnectionManager and BackOfficeSyncService.
        /// Also subscribes to the BackOfficeSyncService 10s polling backup.
        /// </summary>
        private void SubscribeToManagerBusEvents()
        {
            try
            {
                // Removing a handler that was never added is a no-op for C# events, so
                // unsubscribing first makes repeated calls leave each handler attached exactly
                // once.
                ManagerEventBus bus = ManagerEventBus.Instance;
                // Unsubscribe first to avoid double-registration after reconnect
                bus.AccountSummaryUpdated       -= OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived  -= OnBackOfficeAccountTransaction;
                bus.AccountChanged              -= OnBackOfficeAccountChanged;
                bus.SymbolChanged               -= OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged     -= OnBackOfficeSymbolParametersChanged;

                bus.AccountSummaryUpdated       += OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived  += OnBackOfficeAccountTransaction;
                bus.AccountChanged              += OnBackOfficeAccountChanged;
                bus.SymbolChanged               += OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged     += OnBackOfficeSymbolParametersChanged;

                // Polling backup: if push events silently stop, 10s poll refreshes footer
                BackOfficeSyncService.Instance.AccountSummaryRefreshed -= OnBackOfficeBalanceRefreshed;
                BackOfficeSyncService.Instance.AccountSummaryRefreshed += OnBackOfficeBalanceRefreshed;
            }
            catch (Exception)
            {
            }
        }

        private void UnsubscribeFromManagerBusEvents()
        {
            try
            {
                ManagerEventBus bus = ManagerEventBus.Instance;
                bus.AccountSummaryUpdated      -= OnBackOfficeAccountSummary;
                bus.AccountTransactionReceived -= OnBackOfficeAccountTransaction;
                bus.AccountChanged             -= OnBackOfficeAccountChanged;
                bus.SymbolChanged              -= OnBackOfficeSymbolChanged;
                bus.SymbolParametersChanged    -= OnBackOfficeSymbolParametersChanged;

                BackOfficeSyncService.Instance.AccountSummaryRefreshed -= OnBackOfficeBalanceRefreshed;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fired by BackOfficeSyncService every 10s (polling backup).
        /// Primary live sources: App.axaml.cs → ManagerEventBus → AccountSummaryUpdated.
        /// </summary>
        private void OnBackOfficeBalanceRefreshed(object? sender, System.EventArgs e)
        {
            // Events can still arrive after disposal from singletons that outlive this view model,
            // so every bus handler checks this first.
            if (_isDisposed) return;
            RequestFooterUpdate();
        }

        /// <summary>
        /// Primary live push event from ManagerEventBus.
        /// Fires whenever the server signals an account balance/equity change.
        /// </summary>
        private void OnBackOfficeAccountSummary(object? sender, BriveTra.Core.Models.Account.Balance.AccountSummary summary)
        {
            if (_isDisposed) return;
            try
            {
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        private void OnBackOfficeAccountTransaction(object? sender, BriveTra.Core.Models.Trading.History.AccountHistory transaction)
        {
            if (_isDisposed || transaction == null) return;
            try
            {
                Journal.Add(JournalSource.UI, $"📥 Back-office transaction: {transaction.Type} {transaction.Amount:F2} (#{transaction.Ticket})");

                // The history refresh runs on the thread pool and swallows its own errors, so a
                // slow or failing refresh never delays the footer update below.
                _ = Task.Run(async () =>
                {
                    try { await HistoryViewModel.RefreshLatestAsync(); } catch (Exception) { }
                });
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is async void, so exceptions must not escape; the catch below is the only guard.
        /// The steps run in order: clear the old rows, reset history, record the new account scope,
        /// and only then fetch.
        /// </summary>
        private async void OnBackOfficeAccountChanged(object? sender, AccountChangedEventArgs e)
        {
            if (_isDisposed) return;
            try
            {
                Journal.Add(JournalSource.UI, $"Account switched to {e.AccountId} — reloading panels");

                // Clear stale rows instantly — user must see empty tables, not the
                // previous login's orders/positions/SLTP set, while the API fetch
                // runs in the background.
                ClearAllData();

                // Awaited before any fetch, so history for the previous account is reset before
                // new data starts arriving.
                await HistoryViewModel.ResetForAccountChangeAsync();

                // Mark this account+server as the fresh baseline so the 5s live
                // poll doesn't stampede an additional refresh if the session
                // snapshot is momentarily stale.
                _loadedAccountScopeKey = GetCurrentAccountScopeKey();
                // Set before the fetches start, so anything checking the flag during the reload
                // treats this account as already loaded.
                _initialDataLoaded = true;

                await Task.WhenAll(
                    RefreshPositionsFromApiAsync(),
                    RefreshPendingOrdersFromApiAsync(),
                    RefreshSLTPOrdersFromApiAsync());

                // Re-arm History in the background after the main panels are
                // usable, but keep its own API refresh out of the critical account
                // switch path.
                _ = Task.Run(async () => { await HistoryViewModel.ActivateAsync(); });
                RequestFooterUpdate();
            }
            catch (Exception)
            {
            }
        }

        private void OnBackOfficeSymbolChanged(object? sender, SymbolChangeEventArgs e)
        {
            if (_isDisposed) return;
            RequestFooterUpdate();
        }

        private void OnBackOfficeSymbolParametersChanged(object? sender, SymbolParametersChangeEventArgs e)
        {
            if (_isDisposed) return;
            RequestFooterUpdate();
        }

        /// <summary>
        /// Subscribes to position and order events from the Session handler
        /// </summary>
        private void SubscribeToEvents()
        {
            try
            {
                BriveTraClient? client = BriveTraClientService.Instance.Client;
                if (client != null)
                {
                    UnsubscribeFromClientEvents(client);

                    client.Session.EventHandler.PositionUpdated += OnPositionUpdated;
                    client.Session.EventHandler.PositionClosed += OnPositionClosed;
                    client.Session.EventHandler.PositionProfitUpdated += OnPositionProfitUpdated;
                    client.Session.EventHandler.OrderExecuted += OnOrderExecuted;
                    client.Session.EventHandler.OrderClosed += OnOrderClosed;
                    client.Session.EventHandler.PendingOrderCreated += OnPendingOrderCreated;
                    client.Session.EventHandler.PendingOrderCancelled += OnPendingOrderCancelled;
                    client.Session.EventHandler.SLTPOrderUpdated += OnSLTPOrderUpdated;
                    client.Session.EventHandler.SLTPOrderDeleted += OnSLTPOrderDeleted;
                    client.MarketData.TickReceived += OnMarketTickReceivedForLimitTrigger;
                }

                PositionLineService.Instance.OnTradePanelRefreshRequested -= OnTradePanelRefreshRequested;
                PositionLineService.Instance.OnTradePanelRefreshRequested += OnTradePanelRefreshRequested;
            }
            catch (Exception)
            {
            }
        }

        private void UnsubscribeFromClientEvents(BriveTraClient client)
        {
            client.Session.EventHandler.PositionUpdated -= OnPositionUpdated;
            client.Session.EventHandler.PositionClosed -= OnPositionClosed;
            client.Session.EventHandler.PositionProfitUpdated -= OnPositionProfitUpdated;
            client.Session.EventHandler.OrderExecuted -= OnOrderExecuted;
            client.Session.EventHandler.OrderClosed -= OnOrderClosed;
            client.Session.EventHandler.PendingOrderCreated -= OnPendingOrderCreated;
            client.Session.EventHandler.PendingOrderCancelled -= OnPendingOrderCancelled;
            client.Session.EventHandler.SLTPOrderUpdated -= OnSLTPOrderUpdated;
            client.Session.EventHandler.SLTPOrderDeleted -= OnSLTPOrderDeleted;
            client.MarketData.TickReceived -= OnMarketTickReceivedForLimitTrigger;
        }

        /// <summary>
        /// Unsubscribes from events to prevent memory leaks
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            try
            {
                BriveTraClient? client = BriveTraClientService.Instance.Client;
                if (client != null)
                {
                    UnsubscribeFromClientEvents(client);
                }

                PositionLineService.Instance.OnTradePanelRefreshRequested -= OnTradePanelRefreshRequested;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handle position profit updates from the server
        /// </summary>
        private void OnPositionProfitUpdated(object? sender, BriveTra.Core.Models.Trading.Positions.PositionProfitUpdate e)
        {
            // Ignored entirely while a context menu is open or after disposal; a skipped update is
            // not replayed later.
            if (_isPausedForContextMenu || _isDisposed) return;

            // Cheap pre-check: skip heavy dispatcher work when nothing on screen tracks
            // this symbol.
            if (e.Positions == null)
            {
                return;
            }

            // This loop reads Positions on the event's thread, outside the dispatcher, just to
            // decide whether posting is worth it.
            bool matchesAnyPosition = false;
            try
            {
                foreach (var pos in Positions)
                {
                    if (pos.SymbolId == e.SymbolId) { matchesAnyPosition = true; break; }
                }
            }
            catch (Exception)
            {
                // The collection changed mid-scan; let the dispatcher pass decide.
                matchesAnyPosition = true;
            }
            if (!matchesAnyPosition)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Checked again because the posted work can run after disposal, or after the
                    // pre-check passed.
                    if (_isDisposed || e.Positions == null) return;

                    foreach (var position in Positions)
                    {
                        if (position.SymbolId != e.SymbolId) continue;

                        foreach (var posProfit in e.Positions)
                        {
                            if (posProfit.PositionId != position.Ticket) continue;

                            // Only write + recolor when the value actually changed; otherwise
                            // every tick would re-rasterize the PnL cell on every visible row.
                            if (Math.Abs(position.ProfitValue - posProfit.Profit) > 0.001)
                            {
                                position.ProfitValue = posProfit.Profit;
                                position.Profit = posProfit.Profit.ToString("F2");
                                position.ProfitColor = posProfit.Profit >= 0 ? ColorProfit : ColorLoss;
                            }

                            // A price of zero or below is treated as absent and leaves the shown
                            // price as it was. For example, 1.234567 with SymbolDigits 5 is shown
                            // as "1.23457".
                            if (posProfit.Value > 0)
                            {
                                string newPrice = posProfit.Value.ToString($"F{position.SymbolDigits}");
                                if (position.CurrentPrice != newPrice)
                                {
                                    position.CurrentPrice = newPrice;
                                }
                            }
                            // Each ticket matches at most one entry, so the inner scan stops at
                            // the first hit.
                            break;
                        }
                    }

                    RequestFooterUpdate();
                }
                catch (Exception)
                {
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Handle position updated event: update P&L, StopLoss, TakeProfit in real-time
        /// </summary>
        private async void OnPositionUpdated(object? sender, BriveTra.Core.Models.Trading.Positions.Position e)
        {
            try
            {
                if (_isPausedForContextMenu) return;
                // A zero ticket cannot be matched to a row, so the update is logged and dropped.
                if (!e.Id.IsValid)
                {
                    Journal.Add(JournalSource.UI, $"Ignored invalid position update for {e.SymbolName}: ticket 0");
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Update in Positions collection
                    var existing = Positions.FirstOrDefault(p => p.Ticket == e.Id);
                    if (existing != null)
                    {
                        existing.Volume = e.Amount.ToString("F2");
                        
                        // Update CurrentPrice from event if available
                        if (e.CurrentPrice.HasValue)
                        {
                            existing.CurrentPrice = e.CurrentPrice.Value.ToString($"F{existing.SymbolDigits}");
                        }
                        
                        existing.Profit = e.ProfitLoss.ToString("F2");
                        existing.ProfitValue = e.ProfitLoss;
                        existing.ProfitColor = e.ProfitLoss >= 0 ? ColorProfit : ColorLoss;
                        existing.Interest = e.Interest.ToString("F2");
                        existing.Commission = e.OpenCommissionValue.ToString("F2");
                        existing.OpenPrice = e.OpenPrice.ToString($"F{existing.SymbolDigits}");
                        existing.Price = e.OpenPrice;
                        existing.Comment = string.IsNullOrEmpty(e.Comment) ? "-" : e.Comment;

                        // Update StopLossDisplay when a stop loss is set
                        if (e.StopLoss.HasValue)
                        {
                            // Only positive values are written, so an update carrying 0 leaves the
                            // previously shown stop loss as it was.
                            if (e.StopLoss.Value > 0)
                            {
                                existing.StopLoss = e.StopLoss.Value;
                                existing.StopLossValue = e.StopLoss.Value;
                                // Forces the UI to refresh (also forces the pushpin to change)
                                existing.StopLossDisplay = e.StopLoss.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }

                        // Update TakeProfitDisplay when a take profit is set
                        if (e.TakeProfit.HasValue)
                        {
                            // Same rule as stop loss: only a positive take profit overwrites the
                            // current one.
                            if (e.TakeProfit.Value > 0)
                            {
                                existing.TakeProfit = e.TakeProfit.Value;
                                existing.TakeProfitValue = e.TakeProfit.Value;
                                // Forces the UI to refresh
                                existing.TakeProfitDisplay = e.TakeProfit.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }
                    }
                    else if (e.Status == EnPositionStatus.Open)
                    {
                        // New open position
                        Positions.Add(new PositionViewModel(e));
                        
                        // Notify HistoryPage for marker creation (single notification point)
                        bool isBuyOrder = e.Side == EnSideType.Buy;
                        PositionLineService.Instance.NotifyTradeOpenedForHistory(
                            e.SymbolName ?? "", e.OpenPrice, isBuyOrder, e.Amount, e.Id);
                    }
                    
                    // Update HistoryPage symbol footer lines after position changes
                    PositionLineService.Instance.NotifyPositionsUpdated();
                    // Runs whether or not a row changed, including after an ignored non-open
                    // update.
                    RequestFooterUpdate();
                });
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a friendly comment from a StopOut gate's type + limit + snapshot values.
        /// Mirrors the server's [SO] comment so the chart line label matches what the trader
        /// sees on the terminal's trade-history row.
        /// </summary>
        private static string BuildStopOutComment(BriveTra.Core.Enums.EnMinimumLiquidationType type,
            double liquidationPoint, double marginLevel, double equity)
        {
            // Equity mode compares an amount; any other type is formatted as a margin-level
            // percentage. For example, equity 1234.5 with limit 50 gives "StopOut (Equity 1234.50
            // / Limit 50)", and margin level 45.3 with limit 50 gives "StopOut %45.30 (Limit
            // %50)".
            if (type == BriveTra.Core.Enums.EnMinimumLiquidationType.Equity)
            {
                return $"StopOut (Equity {equity:F2} / Limit {liquidationPoint:0.##})";
            }
            return $"StopOut %{marginLevel:F2} (Limit %{liquidationPoint:0.##})";
        }

        /// <summary>
        /// HistoryUI does not carry close reason/comment, so a server-side StopOut close
        /// arrives with empty comment and no [REASON] tag. This records the known recent
        /// StopOut breach only for that narrow case; History remains as HistoryUI returned it.
        /// </summary>
        private void RecordServerStopOutReasonIfApplicable(ulong ticket)
        {
            // Idempotent: first writer wins. The originating bridge already recorded the
            // exact server [REASON]; HistoryUI deals/orders feed the same registry. Last
            // snapshot is only a fallback when HistoryUI lacks a close reason/comment.
            try
            {
                // Ticket 0, or a ticket that already has a recorded reason, exits here, so a
                // reason recorded earlier is never overwritten.
                if (ticket == 0UL || CloseReasonRegistry.TryGet(ticket, out _)) return;

                var generalParams = ParametersCache.Instance.GetGeneralParameters();
                if (generalParams == null) return;

                var limit = generalParams.MinimumLiquidationPoint;
                // A limit of zero or below means there is no stop-out threshold to cite, so
                // nothing is recorded.
                if (limit <= 0) return;

                // Only attribute when the breach was recent (within 30 s). After disconnect
                // or stale snapshot, skip rather than misattribute.
                var snapshotAge = (DateTime.UtcNow - _lastStopOutBreachUtc).TotalSeconds;
                // A strictly-greater test: a breach exactly 30 s old is still attributed. For
                // example, a breach 12 s before the close is recorded; one 31 s before is not.
                if (snapshotAge > 30.0) return;

                // The same text as BuildStopOutComment, built inline; both must change together
                // for chart labels to stay consistent.
                var comment = generalParams.MinimumLiquidationType == BriveTra.Core.Enums.EnMinimumLiquidationType.Equity
                    ? $"StopOut (Equity {_lastStopOutBreachEquity:F2} / Limit {limit:0.##})"
                    : $"StopOut %{_lastStopOutBreachMarginLevel:F2} (Limit %{limit:0.##})";
                CloseReasonRegistry.Record(ticket, comment);
                Journal.Add(JournalSource.UI, $"⚠️ {comment} — position #{ticket} closed by server");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handle position closed event: remove from Positions collection
        /// </summary>
        private async void OnPositionClosed(object? sender, BriveTra.Core.Models.Trading.Positions.Position e)
        {
            try
            {
                if (_isPausedForContextMenu) return;

                // Record StopOut reason before other handlers remove the position/history correlation.
                RecordServerStopOutReasonIfApplicable(e.Id.Value);
                // Dropped here so a ticket reused later does not inherit a stale limit-trigger
                // mark.
                _limitTriggeredTickets.Remove(e.Id);
                Journal.Add(JournalSource.UI, $"Position closed: {e.SymbolName} #{e.Id}");

                // Notify HistoryPage for marker creation (single notification point)
                double closePrice = e.CurrentPrice ?? e.OpenPrice;
                bool wasBuyOrder = e.Side == EnSideType.Buy;
                PositionLineService.Instance.NotifyTradeClosedForHistory(
                    e.SymbolName ?? "", closePrice, wasBuyOrder, e.Id);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var position = Positions.FirstOrDefault(p => p.Ticket == e.Id);
                    if (position != null)
                    {
                        Positions.Remove(position);
                        RequestFooterUpdate();
                    }
                });
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Error closing position: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle order executed event: refresh positions
        /// </summary>
        private async void OnOrderExecuted(object? sender, BriveTra.Core.Models.Trading.Orders.MarketOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;

                Journal.Add(JournalSource.UI, $"Market order executed: #{e.Id}");
                // Just re-scan API
                await RefreshPositionsFromApiAsync();
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Order execution error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle order closed event: refresh positions
        /// </summary>
        private async void OnOrderClosed(object? sender, BriveTra.Core.Models.Trading.Orders.MarketOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;

                Journal.Add(JournalSource.UI, $"Market order closed: #{e.Id}");
                // Just re-scan API
                await RefreshPositionsFromApiAsync();
                
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Order close error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle pending order created event: Add to PendingOrders list
        /// </summary>
        private async void OnPendingOrderCreated(object? sender, BriveTra.Core.Models.Trading.Orders.PendingOrder e)
        {
            try
            {
                if (_isPausedForContextMenu) return;

                Journal.Add(JournalSource.UI,
                    $"Pending order created: {e.SymbolName} {e.Type} #{e.Id}");

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Only add if not already in list
                    if (PendingOrders.FirstOrDefault(p => p.Ticket == e.Id) == null)
                    {
                        PendingOrders.Add(new PendingOrderViewModel(e));
                        PositionLineService.Instance.NotifyPendingOrdersUpdated();
                    }
                });
            }
            catch (Exception ex)
            {
                Journal.Add(JournalSource.UI, $"Pending order creation error: {ex.Message}");
            }
        }
    }
}
