/*
 * Keeps the trading panel's positions, pending orders and SL/TP rows in step with broker events
 * and API snapshots, and derives the footer's balance, equity, margin and profit figures from the
 * current position rows. Event handlers and API refreshes move onto the Avalonia UI thread before
 * they touch the bound collections. A 16 ms timer batches footer recalculation requests, which are
 * raised by setting a pending flag. Each full footer recalculation ends in a margin-risk check
 * that can raise the margin-call warning and, when the server parameters enable auto-liquidation,
 * close the worst losing position. A tick handler compares bid and ask with each position's SL/TP
 * values and closes the position at market once a level is crossed: the row is removed before the
 * request and put back on rejection. PauseUpdates makes the event handlers and the footer timer
 * return early until ResumeUpdates clears the shared flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BriveTra.Account;
using BriveTra.Account.Parameters;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Infrastructure.Session;
using BriveTra.Trading;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels
{
    /// <summary>
    /// Обеспечивает синхронную работу между ViewModel и API-слоем OrdersAndPosition, 
    /// выполняя запросы через BriveTraClient.Trading и поддерживая актуальное состояние позиций, 
    /// ордеров и SL/TP, а также расчёт баланса, маржи и прибыли.
    /// </summary>
    public partial class TradePanelViewModel : ObservableObject, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Removes the cancelled order's row, matched by ticket. The journal entry is written
        /// before the UI hop. A cancellation for an id with no row changes nothing, so repeated
        /// events for one order are harmless. Because the method is async void, every failure is
        /// caught here and written to the journal.
        /// </summary>
        private async void OnPendingOrderCancelled(object sender, PendingOrder e)
        {
            try
            {
                // While paused, the event is dropped rather than queued, so the row stays as it
                // is.
                if (_isPausedForContextMenu)
                    return;

                Journal.Add(JournalSource.Trading, $"Pending order cancelled: {e.SymbolName} #{e.Id}");

                // PendingOrders is bound to the view, so the lookup and removal run on the UI
                // thread. Awaiting the call keeps exceptions thrown in the delegate inside this
                // try.
                await Dispatcher.UIThread.InvokeAsync(
                    delegate
                    {
                        PendingOrderViewModel pendingOrderViewModel = PendingOrders.FirstOrDefault((PendingOrderViewModel p) => p.Ticket == e.Id);
                        if (pendingOrderViewModel != null)
                        {
                            PendingOrders.Remove(pendingOrderViewModel);
                            // Position lines are notified only when a row was actually removed.
                            PositionLineService.Instance.NotifyPendingOrdersUpdated();
                        }
                    });
            }
            catch (Exception exc)
            {
                Journal.Add(JournalSource.Trading, "Pending order cancellation error: " + exc.Message);
            }
        }

        /// <summary>
        /// Applies an SL/TP change to two rows. The order row is matched by the order id and takes
        /// any level that has a value, zero included. The position row is matched by PositionId and
        /// takes only levels above zero. SetStopLoss runs between the two updates. Failures are
        /// swallowed without a journal entry, unlike the cancel handler.
        /// </summary>
        private async void OnSLTPOrderUpdated(object sender, SLTPOrder e)
        {
            try
            {
                if (_isPausedForContextMenu)
                    return;

                Journal.Add(JournalSource.Trading, $"SL/TP updated: Position #{e.PositionId} SL={e.StopLoss} TP={e.TakeProfit}");

                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                    SLTPOrderViewModel sLTPOrderViewModel = SLTPOrders.FirstOrDefault((SLTPOrderViewModel s) => s.Ticket == e.Id);
                    if (sLTPOrderViewModel != null)
                    {
                        if (e.StopLoss.HasValue)
                        {
                            // Uses the row's own digit count: SymbolDigits 5 and a level of 1.2345
                            // give "1.23450".
                            sLTPOrderViewModel.StopLoss = e.StopLoss.Value.ToString($"F{sLTPOrderViewModel.SymbolDigits}");
                        }
                        if (e.TakeProfit.HasValue)
                        {
                            sLTPOrderViewModel.TakeProfit = e.TakeProfit.Value.ToString($"F{sLTPOrderViewModel.SymbolDigits}");
                        }
                        sLTPOrderViewModel.PositionTicket = e.PositionId;
                        sLTPOrderViewModel.SetModifyTime();
                        // CreatedTime is overwritten with the event's timestamp, in day.month.year
                        // form, on every update.
                        sLTPOrderViewModel.CreatedTime = e.DateTime.ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    // Runs whether or not an order row matched above.
                    SetStopLoss(e);
                    // The position is found by PositionId, not by the order id. If no position
                    // matches, the delegate ends here.
                    PositionViewModel positionViewModel = Positions.FirstOrDefault((PositionViewModel p) => p.Ticket == e.PositionId);
                    if (positionViewModel == null)
                        return;

                    // HasSLTP comes only from this event. A missing or zero level was cleared by
                    // SetStopLoss above and counts as none.
                    positionViewModel.HasSLTP = e.StopLoss is > 0 || e.TakeProfit is > 0;

                    // The "is > 0" pattern is false for null, so a missing stop loss leaves the
                    // position's SL fields as they were. A new positive level also marks SLStatus
                    // as Modified, switches trailing off on the row and recomputes its progress
                    // info.
                    if (e.StopLoss is > 0)
                    {
                        positionViewModel.StopLossDisplay = e.StopLoss.Value.ToString($"F{positionViewModel.SymbolDigits}");
                        positionViewModel.StopLossValue = e.StopLoss.Value;
                        if (e.StopLoss.Value > 0)
                        {
                            positionViewModel.StopLoss = e.StopLoss.Value;
                        }
                        if (e.StopLoss.Value > 0)
                        {
                            positionViewModel.SLStatus = BriveTra.Core.Enums.EnSLStatus.Modified;
                            positionViewModel.TrailingActive = false;
                            positionViewModel.UpdateProgressInfo();
                        }
                    }
                    // Take profit follows the same positive-only rule, but it changes no status
                    // and leaves trailing untouched.
                    if (e.TakeProfit is > 0)
                    {
                        positionViewModel.TakeProfitDisplay = e.TakeProfit.Value.ToString($"F{positionViewModel.SymbolDigits}");
                        positionViewModel.TakeProfitValue = e.TakeProfit.Value;
                        if (e.TakeProfit.Value > 0)
                        {
                            positionViewModel.TakeProfit = e.TakeProfit.Value;
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reconciles Positions with a full snapshot. Rows whose ticket is absent are removed,
        /// matching rows are updated in place and new tickets get new rows. It does no dispatching
        /// of its own and changes Positions directly. Any failure is swallowed.
        /// </summary>
        private void UpdatePositionsData(List<Position> latestPositions)
        {
            try
            {
                // ✅ Фильтруем только валидные позиции
                var validLatestPositions = latestPositions.Where(p => p.Id.IsValid).ToList();

                // ToDictionary throws on a repeated id. That exception reaches the catch before
                // any row is removed, so a snapshot with a duplicate id leaves Positions
                // unchanged.
                var latestPositionsDict = validLatestPositions.ToDictionary(p => p.Id);

                // Удаляем позиции, которых больше нет в новом списке
                foreach (var posToRemove in Positions.Where(p => !latestPositionsDict.ContainsKey(p.Ticket)).ToList())
                {
                    // The rows to remove are first copied with ToList, because removing from
                    // Positions while enumerating it would throw.
                    Positions.Remove(posToRemove);
                }

                foreach (var latestPosition in validLatestPositions)
                {
                    // Each snapshot entry is found by a linear search over the rows.
                    var existing = Positions.FirstOrDefault(p => p.Ticket == latestPosition.Id);
                    if (existing != null)
                    {
                        // Обновляем данные существующей позиции
                        existing.Volume = latestPosition.Amount.ToString("F2");
                        // A position with no current price shows "-".
                        existing.CurrentPrice = latestPosition.CurrentPrice?.ToString($"F{existing.SymbolDigits}") ?? "-";
                        existing.Profit = latestPosition.ProfitLoss.ToString("F2");
                        existing.ProfitValue = latestPosition.ProfitLoss;
                        // A profit of exactly zero takes the profit colour.
                        existing.ProfitColor = latestPosition.ProfitLoss >= 0 ? ColorProfit : ColorLoss;

                        // A missing or non-positive SL/TP from the feed is a removed level: it is
                        // cleared ("-"), as the row's own clear buttons do.
                        if (latestPosition.StopLoss.HasValue)
                        {
                            // A positive level is written to the numeric, value and display fields
                            // together.
                            if (latestPosition.StopLoss.Value > 0)
                            {
                                existing.StopLoss = latestPosition.StopLoss.Value;
                                existing.StopLossValue = latestPosition.StopLoss.Value;
                                existing.StopLossDisplay = latestPosition.StopLoss.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }
                        // Example: the feed sends SL null or 0 while the row holds 1.1000, so the
                        // row is reset to 0 and "-". If the row already holds 0, nothing is
                        // written and no change notifications fire.
                        if (latestPosition.StopLoss is not > 0 && existing.StopLossValue is > 0)
                        {
                            existing.StopLoss = 0.0;
                            existing.StopLossValue = 0.0;
                            existing.StopLossDisplay = "-";
                        }

                        // Take profit follows the same rule as stop loss: a positive value is
                        // copied into all three fields.
                        if (latestPosition.TakeProfit.HasValue)
                        {
                            if (latestPosition.TakeProfit.Value > 0)
                            {
                                existing.TakeProfit = latestPosition.TakeProfit.Value;
                                existing.TakeProfitValue = latestPosition.TakeProfit.Value;
                                existing.TakeProfitDisplay = latestPosition.TakeProfit.Value.ToString($"F{existing.SymbolDigits}");
                            }
                        }
                        // A missing or non-positive take profit clears a row that still shows one.
                        // A row already at 0 is left as it is.
                        if (latestPosition.TakeProfit is not > 0 && existing.TakeProfitValue is > 0)
                        {
                            existing.TakeProfit = 0.0;
                            existing.TakeProfitValue = 0.0;
                            existing.TakeProfitDisplay = "-";
                        }
                    }
                    else
                    {
                        // Добавляем новую позицию
                        Positions.Add(new PositionViewModel(latestPosition));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the deleted order from the visible list and from _rawSltpOrders, both matched by
        /// order id. It then clears both levels on the linked position, whichever level the order
        /// carried. Failures are swallowed.
        /// </summary>
        private async void OnSLTPOrderDeleted(object sender, SLTPOrder e)
        {
            try
            {
                if (_isPausedForContextMenu)
                    return;

                Journal.Add(JournalSource.Trading, $"SL/TP deleted: Position #{e.PositionId}");

                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                    SLTPOrderViewModel sLTPOrderViewModel = SLTPOrders.FirstOrDefault((SLTPOrderViewModel s) => s.Ticket == e.Id);
                    if (sLTPOrderViewModel != null)
                    {
                        SLTPOrders.Remove(sLTPOrderViewModel);
                    }
                    // The raw model list is also pruned, so it no longer holds the deleted order
                    // either.
                    SLTPOrder sLTPOrder = _rawSltpOrders.FirstOrDefault((SLTPOrder s) => s.Id == e.Id);
                    if (sLTPOrder != null)
                    {
                        _rawSltpOrders.Remove(sLTPOrder);
                    }
                    PositionViewModel positionViewModel = Positions.FirstOrDefault((PositionViewModel p) => p.Ticket == e.PositionId);
                    if (positionViewModel != null)
                    {
                        // Stop loss and take profit are both reset to 0 and "-".
                        positionViewModel.StopLoss = 0.0;
                        positionViewModel.StopLossValue = 0.0;
                        positionViewModel.StopLossDisplay = "-";
                        positionViewModel.TakeProfit = 0.0;
                        positionViewModel.TakeProfitValue = 0.0;
                        positionViewModel.TakeProfitDisplay = "-";
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A 16 ms interval is about 60 ticks a second, and AutoReset keeps it firing. Elapsed runs
        /// on a thread-pool thread, which is why the handler posts its UI work instead of doing it
        /// inline.
        /// </summary>
        private void StartUIUpdateTimer()
        {
            _uiUpdateTimer = new System.Timers.Timer(16.0);
            _uiUpdateTimer.Elapsed += OnUIUpdateTimerElapsed;
            _uiUpdateTimer.AutoReset = true;
            _uiUpdateTimer.Start();
        }

        /// <summary>
        /// Posts a footer recalculation when a request is pending, or when 2000 ms have passed
        /// since the last one. Example: after an update at t=0 and a request at t=0.5 s, the tick
        /// near 0.516 s posts the refresh. With no requests, the next refresh comes at t≥2 s.
        /// </summary>
        private void OnUIUpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_isPausedForContextMenu)
                    return;

                DateTime currentTime = DateTime.UtcNow;
                bool shouldUpdateDueToTimeout = (currentTime - _lastFooterUpdateTime).TotalMilliseconds >= 2000;

                if (_hasPendingFooterUpdate || shouldUpdateDueToTimeout)
                {
                    if ((currentTime - _lastFooterUpdateTime).TotalMilliseconds >= 0)
                    {
                        // The flag is cleared and the timestamp set before posting, so ticks that
                        // fire before the posted work runs do not post it again.
                        _hasPendingFooterUpdate = false;
                        _lastFooterUpdateTime = currentTime;
                        // Post does not wait, so the timer thread returns at once.
                        Dispatcher.UIThread.Post(delegate
                        {
                            UpdateFooterInfoFromCurrentPositions();
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the footer from the Positions rows and the account balance. There are three
        /// paths: no account resets the footer, no positions updates the balance only, and
        /// otherwise the totals are computed. Any exception resets the footer.
        /// </summary>
        private void UpdateFooterInfoFromCurrentPositions()
        {
            try
            {
                if (_isDisposed)
                    return;

                // A missing client or a missing Account both reset the footer.
                BriveTraClient client = BriveTraClientService.Instance.Client;
                if (client?.Account == null)
                {
                    ResetFooterValues();
                    return;
                }

                if (Positions.Count == 0)
                {
                    // Нет позиций - обновляем только баланс без расчетов от позиций
                    var balanceInfo = client.Account.GetAccountBalance(0, 0, 0, 0);
                    if (balanceInfo != null)
                    {
                        Balance = balanceInfo.Balance;
                        Credit = balanceInfo.Credit ?? 0;
                        Equity = balanceInfo.Equity ?? balanceInfo.Balance;
                        UsedMargin = 0;
                        FreeMargin = balanceInfo.FreeMargin ?? balanceInfo.Balance;
                        MarginLevel = 0;
                        Profit = 0;
                        HoldingsValue = 0;
                    }
                    else
                    {
                        ResetFooterValues();
                    }
                    return;
                }

                // ✅ Суммируем прибыль, стоимость позиций, комиссии и свопы
                double totalProfit = 0;
                double totalCommission = 0;
                double totalSwap = 0;
                double totalHoldingsValue = 0;
                foreach (var position in Positions)
                {
                    totalProfit += position.ProfitValue;
                    // Volume is stored as formatted text and is parsed back here. A row whose
                    // volume does not parse adds nothing to the holdings value. Example: volume
                    // "0.50" at Price 2000 adds 1000.
                    if (double.TryParse(position.Volume, out double volume))
                    {
                        totalHoldingsValue += volume * position.Price;
                    }
                    // Commas are removed before parsing, so "1,234.50" reads as 1234.5 under a
                    // culture whose decimal mark is a point.
                    if (!string.IsNullOrEmpty(position.Commission) &&
                        double.TryParse(position.Commission.Replace(",", string.Empty), out double commission))
                    {
                        totalCommission += commission;
                    }
                    if (!string.IsNullOrEmpty(position.Interest) &&
                        double.TryParse(position.Interest.Replace(",", string.Empty), out double interest))
                    {
                        totalSwap += interest;
                    }
                }

                // The balance has already paid the open commissions, and each row's P/L holds its
                // swap and close commission: equity is balance + the rows' P/L.
                var accountBalance = client.Account.GetAccountBalance(totalProfit, 0, 0, 0);
                // A null balance response resets the footer, and the margin-risk check is skipped.
                if (accountBalance == null)
                {
                    ResetFooterValues();
                    return;
                }

                // SetIfChanged writes the backing fields and raises a notification only when a
                // value moves by 0.0001 or more. On this path a missing equity becomes 0, whereas
                // the no-position path falls back to the balance.
                SetIfChanged(ref _holdingsValue, totalHoldingsValue, "HoldingsValue");
                SetIfChanged(ref _profit, totalProfit, "Profit");
                SetIfChanged(ref _balance, accountBalance.Balance, "Balance");
                SetIfChanged(ref _credit, accountBalance.Credit ?? 0, "Credit");
                SetIfChanged(ref _equity, accountBalance.Equity ?? 0, "Equity");
                SetIfChanged(ref _usedMargin, accountBalance.UsedMargin ?? 0, "UsedMargin");
                SetIfChanged(ref _freeMargin, accountBalance.FreeMargin ?? 0, "FreeMargin");
                SetIfChanged(ref _marginLevel, accountBalance.MarginLevel ?? 0, "MarginLevel");
                // TotalProfitColor is raised on every refresh, since nothing else notifies it when
                // profit changes.
                OnPropertyChanged("TotalProfitColor");

                // Runs after the fields above are written, so the check reads this refresh's
                // margin level and equity.
                EvaluateMarginRisk();
            }
            catch (Exception)
            {
                // Any failure in the calculation leaves the footer reset rather than half updated.
                ResetFooterValues();
            }
        }

        // Margin Call (soft warning) + Stop Out (liquidation) evaluation. Uses
        // GeneralParameters from the server to determine thresholds. Called on
        // every footer refresh so the UI immediately reflects the current account
        // health. Stop Out auto-liquidation is fire-and-forget so a slow close
        // doesn't block the footer update loop.
        private void EvaluateMarginRisk()
        {
            try
            {
                // Without general parameters, the warning is cleared and no stop-out check runs.
                GeneralParameters general = ParametersCache.Instance.GetGeneralParameters();
                if (general == null)
                {
                    IsMarginCallWarning = false;
                    return;
                }

                // A non-positive MarginCallPoint falls back to 100. Example: point 0 and margin
                // level 85 raise the warning. A margin level of 0 never warns.
                double marginCallPoint = general.MarginCallPoint > 0 ? general.MarginCallPoint : 100;
                IsMarginCallWarning = _marginLevel != 0 && _marginLevel < marginCallPoint;

                // A non-positive liquidation point turns off the whole stop-out check, breach
                // recording included.
                double liquidationPoint = general.MinimumLiquidationPoint;
                if (liquidationPoint <= 0)
                    return;

                // Balance mode compares equity with the liquidation point and MarginLevel mode
                // compares the margin level. Any other type never counts as stop-out. A zero value
                // is read as "not calculated", not as a breach; a negative one is. For example, with MarginLevel
                // mode, point 50 and a margin level of 42, the account is in the zone.
                bool inStopOutZone = general.MinimumLiquidationType switch
                {
                    EnMinimumLiquidationType.Equity => _equity != 0 && _equity <= liquidationPoint,
                    EnMinimumLiquidationType.MarginLevel => _marginLevel != 0 && _marginLevel <= liquidationPoint,
                    _ => false
                };

                // The breach snapshot of time, margin level and equity is recorded only while
                // positions exist. It is refreshed on every evaluation that finds the account in
                // the zone.
                if (inStopOutZone && Positions.Count > 0)
                {
                    _lastStopOutBreachUtc = DateTime.UtcNow;
                    _lastStopOutBreachMarginLevel = _marginLevel;
                    _lastStopOutBreachEquity = _equity;
                }

                // Nothing is closed if auto-liquidation is off, a liquidation is already running,
                // or no positions are left.
                if (!general.AutoLiquidation || _isLiquidating || Positions.Count == 0)
                    return;

                if (!inStopOutZone)
                    return;

                // The task is discarded so the footer refresh is not held up. Each call starts at
                // most one close.
                _ = LiquidateLargestLosingPositionAsync(general, liquidationPoint);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks the row with the lowest ProfitValue, and on a tie the first one in collection
        /// order stays chosen. Example: P/L values of −120, −45 and 30 close the −120 row. If even
        /// the worst row is not losing, nothing is closed.
        /// </summary>
        private async Task LiquidateLargestLosingPositionAsync(GeneralParameters general, double liquidationPoint)
        {
            // The flag blocks a second liquidation while the close and the pause after it are
            // still running.
            if (_isLiquidating)
                return;

            try
            {
                _isLiquidating = true;

                PositionViewModel victim = null;
                foreach (var p in Positions)
                {
                    if (victim == null || p.ProfitValue < victim.ProfitValue)
                        victim = p;
                }

                if (victim == null || victim.ProfitValue >= 0)
                    return;

                // The same stop-out text goes to the journal, the close reason registry and the
                // close request.
                string comment = BuildStopOutComment(general.MinimumLiquidationType, liquidationPoint, _marginLevel, _equity);
                Journal.Add(JournalSource.Trading,
                    $"⚠️ {comment} — closing worst position {victim.Symbol} #{victim.Ticket} (P/L {victim.ProfitValue:F2})");

                // CloseForStopOutAsync handles its own failures, so the pause below still runs
                // after a rejected close.
                await CloseForStopOutAsync(victim, comment);

                // Give the server time to settle balance/marginLevel before evaluating
                // the next iteration; the 2s footer timer will refresh state and call
                // EvaluateMarginRisk again.
                await Task.Delay(1500);
            }
            catch (Exception exc)
            {
                Journal.Add(JournalSource.Trading, "Stop-out liquidation error: " + exc.Message);
            }
            finally
            {
                // The flag is cleared on every exit, including the early return when no position
                // is losing.
                _isLiquidating = false;
            }
        }

        // Detects when the incoming tick crosses a position's Stop-Loss or Take-Profit
        // level and immediately issues a close request at the current market price.
        // A one-shot set prevents duplicate requests if multiple ticks arrive before
        // the position actually closes on the server.
        private async void OnMarketTickReceivedForLimitTrigger(object sender, MarketTickQuote tick)
        {
            // Ticks are ignored while paused, after disposal, or when missing. A quote with a
            // non-positive bid or ask is also ignored.
            if (_isPausedForContextMenu || _isDisposed || tick == null)
                return;

            double bid = tick.Bid;
            double ask = tick.Ask;
            if (bid <= 0 || ask <= 0)
                return;

            // Positions is changed on the UI thread by close handlers, so the loop walks a copy
            // taken on the UI thread rather than the live collection.
            foreach (var position in await Dispatcher.UIThread.InvokeAsync(() => Positions.ToList()))
            {
                // Only positions on the tick's symbol are checked.
                if (position.SymbolId != tick.SymbolId)
                    continue;

                // A triggered ticket is skipped until it is released. The release happens only on
                // a rejection or an exception in CloseForLimitHitAsync, so a successful close
                // leaves the ticket in the set.
                if (_limitTriggeredTickets.Contains(position.Ticket))
                    continue;

                string limitName = null;
                double? triggerPrice = null;

                // Both sides of the quote must cross the level. Example: a buy with TP 1.1000
                // fires at bid 1.1001 and ask 1.1003, but not at bid 1.0999 and ask 1.1001. Take
                // profit is tested first, so it wins if both levels match.
                if (position.IsBuy)
                {
                    // Long positions: TP fires when bid reaches/exceeds TP on both legs;
                    // SL fires when bid falls to/below SL on both legs.
                    if (position.TakeProfitValue is double tp && tp > 0 && bid >= tp && ask >= tp)
                    {
                        limitName = "Take Profit";
                        triggerPrice = tp;
                    }
                    else if (position.StopLossValue is double sl && sl > 0 && bid <= sl && ask <= sl)
                    {
                        limitName = "Stop Loss";
                        triggerPrice = sl;
                    }
                }
                else
                {
                    // Short positions invert the directions.
                    if (position.TakeProfitValue is double tp && tp > 0 && bid <= tp && ask <= tp)
                    {
                        limitName = "Take Profit";
                        triggerPrice = tp;
                    }
                    else if (position.StopLossValue is double sl && sl > 0 && bid >= sl && ask >= sl)
                    {
                        limitName = "Stop Loss";
                        triggerPrice = sl;
                    }
                }

                // A position with no crossed level is left alone for this tick.
                if (limitName == null || !triggerPrice.HasValue)
                    continue;

                // The ticket is marked before the close starts, so later ticks skip the position
                // even while the request is still pending.
                _limitTriggeredTickets.Add(position.Ticket);
                var vm = position;
                var name = limitName;
                var price = triggerPrice.Value;
                // The close is not awaited, so a slow close does not delay checks of the other
                // positions.
                _ = CloseForLimitHitAsync(vm, name, price, bid, ask);
            }
        }

        // Issues an immediate market close for a position that crossed its TP or SL.
        // Uses the tick's bid/ask at trigger time, the symbol's digits, and the limit name so
        // the user can confirm in the journal which level was hit and when.
        private async Task CloseForLimitHitAsync(PositionViewModel position, string limitName, double limitPrice, double bid, double ask)
        {
            try
            {
                // Without a client the method returns quietly, with the row still present and the
                // ticket still marked.
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                    return;

                int digits = position.SymbolDigits;
                string formattedPrice = limitPrice.ToString($"F{digits}");
                // Example: digits 5 and a take profit of 1.1 give "Take Profit hit at 1.10000".
                string comment = $"{limitName} hit at {formattedPrice}";

                // Remember the close reason before the request leaves.
                CloseReasonRegistry.Record(position.Ticket.Value, comment);

                // The journal keeps the raw bid and ask of the triggering tick next to the
                // formatted level.
                Journal.Add(JournalSource.Trading,
                    $"🎯 {limitName} hit on {position.Symbol} #{position.Ticket} at {formattedPrice} " +
                    $"(bid {bid}/ask {ask}) — closing");

                // Optimistic UI removal: drop the row the moment we've issued the close
                // request so the user sees the position disappear right away. If the
                // request is rejected we restore the row and surface the error.
                await Dispatcher.UIThread.InvokeAsync(
                    () => Positions.Remove(position));
                // The footer is recalculated on the next timer tick, without the removed row.
                RequestFooterUpdate();

                // Volume is parsed back from text, and text that does not parse sends an Amount of
                // 0.0.
                var closeRequest = new CloseMarketOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    PositionId = position.Ticket,
                    Amount = double.TryParse(position.Volume, out double volume) ? volume : 0.0,
                    Comment = comment
                };

                // A null result counts as a rejection.
                var result = await client.Trading.CloseMarketOrderAsync(closeRequest);
                if (result?.Success == true)
                {
                    Journal.Add(JournalSource.Trading,
                        $"✅ {comment} — closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
                    SoundService.Instance.PlaySound(SoundType.PositionClose);
                }
                else
                {
                    Journal.Add(JournalSource.Trading,
                        $"❌ Limit close rejected for #{position.Ticket}: {result?.Message}");
                    SoundService.Instance.PlaySound(SoundType.Error);
                    // Releasing the ticket lets a later tick trigger the same position again.
                    _limitTriggeredTickets.Remove(position.Ticket);

                    // Restore the row and ask the broker for the authoritative state so the
                    // UI cannot stay out of sync with the server.
                    await Dispatcher.UIThread.InvokeAsync(
                        () => Positions.Add(position));
                    // Forces the position lines to redraw at once with the restored row.
                    PositionLineService.Instance.ForcePositionsUpdatedImmediate();
                }

                // Reconcile with the broker in the background: if the close actually
                // happened but the response was lost, this brings us back into sync.
                _ = RefreshPositionsFromApiAsync();
            }
            catch (Exception exc)
            {
                // On an exception the ticket is released, but the row is not added back here. The
                // refresh below restores it if the position is still open, unless another refresh
                // is already running and returns at once.
                Journal.Add(JournalSource.Trading,
                    $"Limit close exception #{position.Ticket}: {exc.Message}");
                _limitTriggeredTickets.Remove(position.Ticket);
                _ = RefreshPositionsFromApiAsync();
            }
        }

        // Issues a market close request for the chosen position and removes it from
        // the UI immediately (the server may not echo the close back as fast as we
        // want, so optimistic UI removal ensures the user sees the line disappear).
        // The close comment is recorded in CloseReasonRegistry before the close request
        // leaves.
        private async Task CloseForStopOutAsync(PositionViewModel position, string comment)
        {
            // Closes one position chosen by the stop-out logic, using the same request shape as
            // the limit close. Here the row is removed before the close reason is recorded, and no
            // triggered-ticket set is involved.
            try
            {
                var client = BriveTraClientService.Instance.Client;
                if (client == null)
                {
                    Journal.Add(JournalSource.Trading, "Stop-out close aborted: client not initialized");
                    return;
                }

                // The row is removed on the UI thread before any network call.
                await Dispatcher.UIThread.InvokeAsync(
                    () => Positions.Remove(position));
                // The footer is recalculated on the next timer tick, without the removed row.
                RequestFooterUpdate();

                // The stop-out comment is recorded under the position's ticket before the request
                // is sent.
                CloseReasonRegistry.Record(position.Ticket.Value, comment);

                var closeRequest = new CloseMarketOrderRequest
                {
                    AccountId = SessionContextManager.Instance.AccountId,
                    PositionId = position.Ticket,
                    Amount = double.TryParse(position.Volume, out double volume) ? volume : 0.0,
                    Comment = comment
                };

                // A null result counts as a rejection.
                var result = await client.Trading.CloseMarketOrderAsync(closeRequest);
                if (result?.Success == true)
                {
                    Journal.Add(JournalSource.Trading,
                        $"✅ {comment} — closed {position.Symbol} #{position.Ticket} (vol {position.Volume})");
                    SoundService.Instance.PlaySound(SoundType.PositionClose);
                }
                else
                {
                    Journal.Add(JournalSource.Trading,
                        $"❌ Stop-out close rejected for #{position.Ticket}: {result?.Message}");
                    // The error sound signals the rejection before the row is restored.
                    SoundService.Instance.PlaySound(SoundType.Error);
                    // Row is gone from UI but the server didn't accept the close; re-add it
                    // so the user can see the position is still open and retry manually.
                    await Dispatcher.UIThread.InvokeAsync(
                        () => Positions.Add(position));
                    // Forces the position lines to redraw with the restored row.
                    PositionLineService.Instance.ForcePositionsUpdatedImmediate();
                }

                // Fire-and-forget broker refresh so that either a still-open position
                // (close rejected) or a finalised closure becomes visible in the next tick.
                _ = RefreshPositionsFromApiAsync();
            }
            catch (Exception exc)
            {
                // The row stays out of the list after an exception, until the refresh below adds
                // it back.
                Journal.Add(JournalSource.Trading, $"Stop-out close exception #{position.Ticket}: {exc.Message}");
                _ = RefreshPositionsFromApiAsync();
            }
        }

        /// <summary>
        /// Example: a field of 1000.00003 and a new value of 1000.00008 differ by less than 0.0001,
        /// so nothing is written or raised. A NaN value always fails the test and is always
        /// written.
        /// </summary>
        private void SetIfChanged(ref double field, double value, string propertyName)
        {
            if (Math.Abs(field - value) < 0.0001)
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void RequestFooterUpdate()
        {
            // Only sets the flag. The timer picks it up within about 16 ms.
            _hasPendingFooterUpdate = true;
        }

        /// <summary>
        /// Stops the event handlers, the footer timer and the tick trigger. The API refresh methods
        /// ignore this flag.
        /// </summary>
        public void PauseUpdates()
        {
            _isPausedForContextMenu = true;
        }

        /// <summary>
        /// Events that arrived while paused are not replayed.
        /// </summary>
        public void ResumeUpdates()
        {
            _isPausedForContextMenu = false;
        }

        /// <summary>
        /// A call made while another refresh is running returns at once without waiting for it. An
        /// empty or null snapshot clears the rows. Existing rows get volume, price and profit only,
        /// and their SL/TP fields are left untouched. Failures are swallowed.
        /// </summary>
        public async Task RefreshPositionsFromApiAsync()
        {
            if (_isUpdatingPositions)
                return;

            try
            {
                _isUpdatingPositions = true;
                BriveTraClient client = BriveTraClientService.Instance.Client;
                // An early return still reaches the finally block, which clears the guard.
                if (client == null)
                    return;

                // The whole snapshot is fetched before anything on the UI thread changes.
                var accountPositions = await client.Trading.GetAllPositionsAsync();

                // ✅ Если позиций нет - очищаем UI и выходим
                if (accountPositions?.Data == null || !accountPositions.Data.Any())
                {
                    await Dispatcher.UIThread.InvokeAsync(delegate
                    {
                        // The rows are cleared, and the footer flagged, only if any rows exist.
                        if (Positions.Any())
                        {
                            Positions.Clear();
                            RequestFooterUpdate();
                        }
                    });
                    return;
                }

                // ✅ Фильтруем только валидные позиции
                List<Position> latestPositions = accountPositions.Data.Where(p => p.Id.IsValid).ToList();

                // ✅ Обновляем UI список в UI-потоке
                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                    // Удаляем позиции, которых больше нет
                    foreach (var posToRemove in Positions.Where(p => !latestPositions.Any(lp => lp.Id == p.Ticket)).ToList())
                    {
                        // Matches are found with Any per row. A repeated id in the snapshot does
                        // not throw here; the second entry updates the same row again.
                        Positions.Remove(posToRemove);
                    }

                    // Обновляем или добавляем позиции
                foreach (var latestPosition in latestPositions)
                {
                        var existing = Positions.FirstOrDefault(p => p.Ticket == latestPosition.Id);
                        if (existing != null)
                        {
                            // Обновляем существующую позицию
                            existing.Volume = latestPosition.Amount.ToString("F2");
                            existing.CurrentPrice = latestPosition.CurrentPrice?.ToString($"F{existing.SymbolDigits}") ?? "-";
                            existing.Profit = latestPosition.ProfitLoss.ToString("F2");
                            existing.ProfitValue = latestPosition.ProfitLoss;
                            existing.ProfitColor = latestPosition.ProfitLoss >= 0 ? ColorProfit : ColorLoss;
                    }
                    else
                    {
                            // Добавляем новую позицию
                            var newViewModel = new PositionViewModel(latestPosition);
                            Positions.Add(newViewModel);
                        }
                    }
                    
                    // Обновляем футер
                    UpdateFooterInfoFromCurrentPositions();
                    // The footer is recalculated right away and is also flagged, so the timer
                    // refreshes it once more on its next tick.
                    RequestFooterUpdate();
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                // The guard is cleared on every exit, so a failed refresh does not block later
                // ones.
                _isUpdatingPositions = false;
            }
        }
        
        /// <summary>
        /// Uses the same busy-flag guard as the position refresh: an overlapping call returns at
        /// once, and LoadPendingOrdersAsync does the loading.
        /// </summary>
        public async Task RefreshPendingOrdersFromApiAsync()
        {
            if (_isUpdatingPendingOrders)
                return;

            try
            {
                _isUpdatingPendingOrders = true;
                BriveTraClient client = BriveTraClientService.Instance.Client;
                if (client == null)
                    return;

                await LoadPendingOrdersAsync(client);
            }
            catch (Exception)
            {
            }
            finally
            {
                _isUpdatingPendingOrders = false;
            }
        }
        
        /// <summary>
        /// Uses the same busy-flag guard: an overlapping call returns at once, and
        /// LoadSLTPOrdersAsync does the loading. Failures are swallowed.
        /// </summary>
        public async Task RefreshSLTPOrdersFromApiAsync()
        {
            if (_isUpdatingSLTPOrders)
                return;

            try
            {
                _isUpdatingSLTPOrders = true;
                BriveTraClient client = BriveTraClientService.Instance.Client;
                if (client == null)
                    return;

                await LoadSLTPOrdersAsync(client);
            }
            catch (Exception)
            {
            }
            finally
            {
                _isUpdatingSLTPOrders = false;
            }
        }
    }
}
