using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Positions;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using BriveTra.Infrastructure.Session;

namespace GARVARIA.UI.ViewModels
{
    public partial class HistoryViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Delay between polling cycles. A failed cycle waits 5 seconds instead before the next
        /// try.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        
        /// <summary>
        /// Incremented whenever scope changes (account switch / account reset).
        /// Used to invalidate stale async work and message completions.
        /// </summary>
        private int _dataGeneration;
        private string? _accountScopeKey;

        private readonly object _cacheLock = new();
        /// <summary>
        /// Each set holds the tickets already appended to the matching grid collection. Populating
        /// adds only tickets that are not yet in the set, so repeated polls over overlapping
        /// windows never add a row twice. A ticket stays in its set when its row is trimmed off the
        /// front of a capped collection.
        /// </summary>
        private readonly HashSet<ulong> _seenDealsOrdersTickets = new();
        private readonly HashSet<ulong> _seenDealsTickets = new();
        /// <summary>
        /// Tickets whose close comment was derived after a fetch. The next populate replaces the
        /// rows already shown for these tickets, so the grid picks up the new comment. Guarded by
        /// _cacheLock.
        /// </summary>
        private readonly HashSet<ulong> _pendingCommentRefreshTickets = new();
        private readonly HashSet<ulong> _seenOrdersTickets = new();
        private readonly HashSet<ulong> _seenPositionsTickets = new();
        private readonly HashSet<ulong> _seenSLTPTickets = new();
        private readonly HashSet<ulong> _seenTransactionsTickets = new();
        private IReadOnlyList<HistoryPosition>? _cachedPositions;

        // Raw cached history from server
        private IReadOnlyList<AccountHistory>? _cachedRawHistory;

        private CancellationTokenSource? _cts;

        private DateTime _cacheTimestamp = DateTime.MinValue; // When was data cached
        private HistoryType _currentHistoryType = HistoryType.Positions;
        /// <summary>
        /// Start of the next fetch window. It begins 700 days back. After every successful load it
        /// moves to 3 seconds before that load's end time.
        /// </summary>
        private DateTime _fromUtc = DateTime.UtcNow.AddDays(-700);

        [ObservableProperty] private bool _isAutoGridEnabled = true;
        private bool _isActivated;
        private bool _isInitializing;
        [ObservableProperty] private TradePanelViewModel _parent;
        [ObservableProperty] private double _summaryBalance;

        // --- Properties for binding to summary totals ---
        [ObservableProperty] private double _summaryCredit;
        [ObservableProperty] private double _summaryDeposit;
        [ObservableProperty] private double _summaryProfit;
        [ObservableProperty] private double _summaryProfitGross;
        [ObservableProperty] private double _summaryWithdrawal;
        [ObservableProperty] private double _summaryCommission;
        [ObservableProperty] private double _summarySwap;
        [ObservableProperty] private double _summaryInterest;

        /// <summary>
        /// Gets the "All History" observable collection for binding in the view.
        /// </summary>
        public ObservableCollection<AccountHistory> DealsItems { get; } = new();

        /// <summary>
        /// Gets the "Positions" observable collection for binding in the view.
        /// </summary>
        public ObservableCollection<HistoryPosition> PositionsItems { get; } = new();

        public ObservableCollection<AccountHistory> OrdersItems { get; } = new();

        /// <summary>
        /// Gets the SL/TP observable collection for binding in the view.
        /// </summary>
        public ObservableCollection<AccountHistory> SLTPItems { get; } = new();

        /// <summary>
        /// Gets the "Transactions" observable collection for binding in the view.
        /// </summary>
        public ObservableCollection<AccountHistory> TransactionsItems { get; } = new();

        /// <summary>
        /// Gets the "Deals & Orders" observable collection for binding in the view.
        /// </summary>
        public ObservableCollection<AccountHistory> DealsOrdersItems { get; } = new();

        public HistoryViewModel()
        {
            // When auth state changes, auto-reset cache to force re-fetch.
            // On logout during an account switch: keep current data visible.
            // On login: always re-fetch fresh account history for the new account.
            AuthenticationService.Instance.OnAuthenticationChanged += OnAuthChanged;

            // Activate directly under the same lightweight background discipline
            // used by Services, without showing the blocking loading indicator.
            _ = Task.Run(async () =>
            {
                if (!AuthenticationService.Instance.IsAuthenticated)
                {
                    // The handler is subscribed first and the state is checked again afterwards. A
                    // login that lands between the outer check and the subscription would
                    // otherwise never complete the task, and activation would wait forever.
                    var tcs = new TaskCompletionSource<bool>();
                    void Handler() { if (AuthenticationService.Instance.IsAuthenticated) tcs.TrySetResult(true); }
                    AuthenticationService.Instance.OnAuthenticationChanged += Handler;
                    if (AuthenticationService.Instance.IsAuthenticated) tcs.TrySetResult(true);
                    await tcs.Task.ConfigureAwait(false);
                    AuthenticationService.Instance.OnAuthenticationChanged -= Handler;
                }

                await ActivateAsync().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Auth changed event handler.
        /// On logout during an account switch: keep current data visible.
        /// On explicit logout: reset and clear the history.
        /// On login: always re-fetch fresh account history — each account has its own history.
        /// </summary>
        private async void OnAuthChanged()
        {
            try
            {
                if (AuthenticationService.Instance.IsAuthenticated == true)
                {
                    var currentScopeKey = ResolveCurrentAccountScopeKey();
                    // Same account and already active: a reset plus re-activation has already run,
                    // or is running, for this scope. Resetting again here would clear the grids
                    // and fetch the full range a second time.
                    if (string.Equals(_accountScopeKey, currentScopeKey, StringComparison.Ordinal)
                        && _isActivated)
                    {
                        // After account-switch reset + reactivation, history may already be
                        // refreshed by an in-flight ActivateAsync(). Avoid a second immediate
                        // reset/fetch from the trailing auth-change callback.
                        return;
                    }

                    // Login: always start fresh for this account
                    await ResetForAccountChangeAsync();
                    // This handler is async void, so any exception is swallowed by the catch
                    // below. None reaches the event raiser.
                    await ActivateAsync();
                }
                else
                {
                    // Logout during an account switch keeps the data visible;
                    // the relogin flow will handle everything.
                    // An explicit logout stops polling and clears the history.
                    if (!AuthenticationService.Instance.IsReLogging)
                    {
                        await ResetForAccountChangeAsync();
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
        /// <summary>
        /// Gets or sets the current history type.
        /// Switching type refreshes the visibility properties and the summary.
        /// </summary>
        public HistoryType CurrentHistoryType
        {
            get => _currentHistoryType;
            set
            {
                // SetProperty returns false when the value is unchanged. Re-selecting the current
                // type raises nothing and starts no switch.
                if (SetProperty(ref _currentHistoryType, value))
                {
                    // Refresh visibility properties
                    OnPropertyChanged(nameof(IsAllVisible));
                    OnPropertyChanged(nameof(IsDealsVisible));
                    OnPropertyChanged(nameof(IsPositionsVisible));
                    OnPropertyChanged(nameof(IsOrdersVisible));
                    OnPropertyChanged(nameof(IsSLTPVisible));
                    OnPropertyChanged(nameof(IsTransactionsVisible));
                    OnPropertyChanged(nameof(IsDealsOrdersVisible));

                    // Merged visibility combinations
                    OnPropertyChanged(nameof(IsDealsOrAllVisible));
                    OnPropertyChanged(nameof(IsPositionsOrAllVisible));
                    OnPropertyChanged(nameof(IsOrdersOrAllVisible));
                    OnPropertyChanged(nameof(IsSLTPOrAllVisible));
                    OnPropertyChanged(nameof(IsTransactionsOrAllVisible));
                    OnPropertyChanged(nameof(IsDealsOrdersOrAllVisible));

                    // Switch type (skip during initialization)
                    if (!_isInitializing)
                    {
                        // Fire-and-forget. It only re-raises the visibility notifications and
                        // recalculates the summary on the UI thread. It does not fetch.
                        _ = SwitchHistoryTypeAsync(value);
                    }
                }
            }
        }

        /// <summary>Whether the All History grid is visible.</summary>
        public bool IsAllVisible => CurrentHistoryType == HistoryType.All;

        /// <summary>Whether the Deals grid is visible.</summary>
        public bool IsDealsVisible => CurrentHistoryType == HistoryType.Deals;

        /// <summary>Whether the Positions grid is visible.</summary>
        public bool IsPositionsVisible => CurrentHistoryType == HistoryType.Positions;

        /// <summary>Whether the Orders grid is visible.</summary>
        public bool IsOrdersVisible => CurrentHistoryType == HistoryType.Orders;

        /// <summary>Whether the SL/TP grid is visible.</summary>
        public bool IsSLTPVisible => CurrentHistoryType == HistoryType.SLTP;

        /// <summary>Whether the Transactions grid is visible.</summary>
        public bool IsTransactionsVisible => CurrentHistoryType == HistoryType.Transactions;

        /// <summary>Whether the Deals & Orders grid is visible.</summary>
        public bool IsDealsOrdersVisible => CurrentHistoryType == HistoryType.DealsOrders;

        /// <summary>Combined visibility helpers.</summary>
        public bool IsDealsOrAllVisible => IsDealsVisible || IsAllVisible;

        public bool IsPositionsOrAllVisible => IsPositionsVisible || IsAllVisible;

        public bool IsOrdersOrAllVisible => IsOrdersVisible || IsAllVisible;

        public bool IsSLTPOrAllVisible => IsSLTPVisible || IsAllVisible;

        public bool IsTransactionsOrAllVisible => IsTransactionsVisible || IsAllVisible;

        public bool IsDealsOrdersOrAllVisible => IsDealsOrdersVisible || IsAllVisible;

        /// <summary>
        /// Gets a value indicating whether data is cached (for faster panel switching).
        /// </summary>
        public bool IsDataCached
        {
            get
            {
                lock (_cacheLock)
                {
                    // Cached data counts only while it belongs to the signed-in scope. After an
                    // account switch this reads false even before the reset has cleared the cache.
                    return _cachedRawHistory != null
                           && _isActivated
                           && string.Equals(_accountScopeKey, ResolveCurrentAccountScopeKey(), StringComparison.Ordinal);
                }
            }
        }

        /// <summary>
        /// Dispose resources including realtime polling.
        /// </summary>
        public void Dispose()
        {
            StopRealtime();
        }

        /// <summary>
        /// Refreshes the latest history data without resetting the existing cache or data grid.
        /// </summary>
        public async Task RefreshLatestAsync()
        {
            // If the scope has changed, this resets everything first, which also clears
            // _isActivated. The branch below then performs a full activation instead of an
            // incremental refresh.
            await EnsureAccountScopeAsync();

            if (!_isActivated)
            {
                await ActivateAsync();
                return;
            }

            // The generation is captured before awaiting. A reset that happens during the fetch
            // makes every later step discard its results.
            var generation = Volatile.Read(ref _dataGeneration);
            // Fetch latest slightly overlapping window to capture updates.
            var toUtc = DateTime.UtcNow;
            var fromUtc = _fromUtc;
            await FetchAndCacheAllAsync(fromUtc, toUtc, CancellationToken.None, generation);
            
            await PopulateAllFromCacheAsync(generation);
            if (IsGenerationCurrent(generation))
            {
                // The window is advanced only when no reset intervened. The 3-second overlap
                // re-fetches records near the boundary, and merging by ticket removes the
                // duplicates.
                _fromUtc = toUtc.AddSeconds(-3);
            }
        }

        /// <summary>
        /// Refreshes all loaded history — resets cache and re-fetches 700 days of data
        /// for the new account. Called after user login to ensure no old data persists.
        /// </summary>
        public async Task RefreshAllHistoryAsync()
        {
            try
            {
                await EnsureAccountScopeAsync();
                if (!AuthenticationService.Instance.IsAuthenticated) return;

                // Reset cache completely and re-fetch from scratch for the new account
                await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-700), DateTime.UtcNow);
                // Set after the reload so that a later ActivateAsync takes the populate-from-cache
                // path.
                _isActivated = true;
            }
            catch (Exception)
            {
                // Polling retries the load from the start of the requested range.
                if (AuthenticationService.Instance.IsAuthenticated)
                {
                    StartRealtime();
                }
            }
        }

        public async Task ResetForAccountChangeAsync()
        {
            StopRealtime();

            // Invalidate all in-flight loads/fetches and late trade-event callbacks from prior account.
            Interlocked.Increment(ref _dataGeneration);
            _isActivated = false;
            _isInitializing = false;
            _fromUtc = DateTime.UtcNow.AddDays(-700);
            // The key is recorded now, so EnsureAccountScopeAsync treats the current account as
            // already in scope and does not reset a second time.
            _accountScopeKey = ResolveCurrentAccountScopeKey();

            lock (_cacheLock)
            {
                _cachedRawHistory = null;
                _cachedPositions = null;
                _cacheTimestamp = DateTime.MinValue;
                ClearSeenTickets();
            }

            // The observable collections are bound to the view, so they are cleared and zeroed on
            // the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DealsItems.Clear();
                PositionsItems.Clear();
                OrdersItems.Clear();
                SLTPItems.Clear();
                TransactionsItems.Clear();
                DealsOrdersItems.Clear();

                SummaryBalance = 0;
                SummaryCredit = 0;
                SummaryDeposit = 0;
                SummaryProfit = 0;
                SummaryProfitGross = 0;
                SummaryWithdrawal = 0;
                SummaryCommission = 0;
                SummarySwap = 0;
                SummaryInterest = 0;
                OnPropertyChanged(nameof(IsDataCached));
            });
        }

        /// <summary>
        /// Returns null when signed out. Otherwise it builds "server|user|account", e.g.
        /// "srvA|42|1001". Any part that is missing becomes empty, and the result is compared
        /// ordinally.
        /// </summary>
        private static string? ResolveCurrentAccountScopeKey()
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsAuthenticated)
            {
                return null;
            }

            var server = auth.SelectedServer ?? auth.LastKnownServer ?? string.Empty;
            var user = auth.UserId?.ToString() ?? auth.UserName ?? string.Empty;
            var accountId = SessionContextManager.Instance.AccountId.ToString();
            return $"{server}|{user}|{accountId}";
        }

        private async Task EnsureAccountScopeAsync()
        {
            var currentScopeKey = ResolveCurrentAccountScopeKey();
            if (string.Equals(_accountScopeKey, currentScopeKey, StringComparison.Ordinal))
            {
                return;
            }

            // Resetting sets _accountScopeKey from the live state. The assignment after it repeats
            // that with the value read before the await.
            await ResetForAccountChangeAsync();
            _accountScopeKey = currentScopeKey;
        }

        private bool IsGenerationCurrent(int generation)
        {
            return generation == Volatile.Read(ref _dataGeneration);
        }

        private void ClearSeenTickets()
        {
            _seenDealsTickets.Clear();
            _seenPositionsTickets.Clear();
            _seenOrdersTickets.Clear();
            _seenSLTPTickets.Clear();
            _seenTransactionsTickets.Clear();
            _seenDealsOrdersTickets.Clear();
        }

        /// <summary>
        /// Iterates over the displayed positions and transactions to recalculate total summary values
        /// </summary>
        private void RecalculateFinancialSummary()
        {
            try
            {
                double totalProfit = 0;
                double totalDeposit = 0;
                double totalWithdrawal = 0;
                double totalCredit = 0;
                double totalCommission = 0;
                double totalSwap = 0;
                double totalInterest = 0;

                // 1. Position Aggregates (Profit, Commission, Swap, Interest)
                foreach (var pos in PositionsItems)
                {
                    totalProfit += pos.ProfitLoss;
                    totalCommission += pos.Commission;
                    totalSwap += pos.Interest;
                    totalInterest += pos.Interest;
                }

                // 2. Transaction Aggregates (Deposit, Withdrawal, Credit)
                foreach (var tx in TransactionsItems)
                {
                    var amt = tx.Amount;
                    switch (tx.Type)
                    {
                        case EnHistoryType.Deposit:
                            // Math.Abs makes the sign the server uses irrelevant. Only the record
                            // type decides the direction.
                            totalDeposit += Math.Abs(amt);
                            break;
                        case EnHistoryType.Withdrawal:
                            totalWithdrawal += Math.Abs(amt);
                            break;
                        case EnHistoryType.CreditIn:
                            totalCredit += Math.Abs(amt);
                            break;
                        case EnHistoryType.CreditOut:
                            // CreditOut lowers the credit total, so the total can go negative.
                            totalCredit -= Math.Abs(amt);
                            break;
                        case EnHistoryType.Adjustment:
                            if (amt >= 0)
                                totalDeposit += amt;
                            else
                                totalWithdrawal += Math.Abs(amt);
                            break;
                    }
                }

                // Assign aggregates to properties
                SummaryProfit = totalProfit;
                // Example: profit 150, commission 10, interest 5 gives a gross of 135.
                SummaryProfitGross = totalProfit - totalCommission - totalInterest;
                SummaryDeposit = totalDeposit;
                SummaryWithdrawal = totalWithdrawal;
                // Example: deposits 1000, withdrawals 200, profit 150, commission 10 gives 940.
                // Credit is not included.
                SummaryBalance = (totalDeposit - totalWithdrawal) + totalProfit - totalCommission + totalSwap; // Net Account Equity
                SummaryCredit = totalCredit;
                SummaryCommission = totalCommission;
                SummarySwap = totalSwap;
                SummaryInterest = totalInterest;

            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Activates the ViewModel. First activation loads data including 700-day history.
        /// Subsequent calls populate from cache.
        /// </summary>
        public async Task ActivateAsync()
        {
            await EnsureAccountScopeAsync();
            var generation = Volatile.Read(ref _dataGeneration);

            // Already active: no fetch happens. Only rows not yet shown are appended from the
            // cache.
            if (_isActivated)
            {
                // Panel switch: populate from cached data
                if (_cachedRawHistory != null)
                {
                    var sw = Stopwatch.StartNew();
                    await PopulateAllFromCacheAsync(generation);
                    sw.Stop();
                }
                return;
            }

            // Set before the awaited initialization, so a concurrent call takes the cache branch
            // instead of starting a second full load.
            _isActivated = true;
            await InitializeAsync(generation);
        }

        private async Task InitializeAsync(int generation)
        {
            try
            {
                // While this is set, changing CurrentHistoryType does not start
                // SwitchHistoryTypeAsync.
                _isInitializing = true;

                var sw = Stopwatch.StartNew();
                // The first load spans from _fromUtc, 700 days back after a reset, up to now.
                await FetchAndCacheAllAsync(_fromUtc, DateTime.UtcNow, CancellationToken.None, generation);
                if (!IsGenerationCurrent(generation))
                {
                    return;
                }
                
                // Populate from the newly filled cache:

                await PopulateAllFromCacheAsync(generation);
                if (!IsGenerationCurrent(generation))
                {
                    return;
                }
                sw.Stop();
                
                // Re-raises the notifications so the view binds to the initial type after the
                // first data arrives.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!IsGenerationCurrent(generation)) return;
                    OnPropertyChanged(nameof(CurrentHistoryType));
                    OnPropertyChanged(nameof(IsPositionsVisible));
                    OnPropertyChanged(nameof(IsDealsVisible));
                    OnPropertyChanged(nameof(IsOrdersVisible));
                    OnPropertyChanged(nameof(IsSLTPVisible));
                    OnPropertyChanged(nameof(IsTransactionsVisible));
                    OnPropertyChanged(nameof(PositionsItems));
                });

                // Start realtime polling
                if (IsGenerationCurrent(generation))
                {
                    StartRealtime();
                }
            }
            catch (Exception)
            {
                // Still try to start realtime polling
                if (IsGenerationCurrent(generation))
                {
                    // Polling starts even when the first load failed. Later cycles retry from the
                    // same _fromUtc.
                    StartRealtime();
                }
            }
            finally
            {
                // The flag is cleared only for the current generation. A reset has already cleared
                // it, and a newer load may own it by now.
                if (IsGenerationCurrent(generation))
                {
                    _isInitializing = false;
                }
            }
        }

        private async Task FetchAndCacheAllAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct, int generation)
        {
            if (!AuthenticationService.Instance.IsAuthenticated)
            {
                return;
            }

            if (!IsGenerationCurrent(generation))
            {
                return;
            }

            // The scope is captured before the network call. Results are kept only if the
            // signed-in scope is still the same afterwards.
            var scopeKey = ResolveCurrentAccountScopeKey();
            if (string.IsNullOrWhiteSpace(scopeKey))
            {
                return;
            }

            var client = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client;
            if (client == null)
            {
                return;
            }

            var result = await client.Account.GetAccountHistory(fromUtc, toUtc, ct).ConfigureAwait(false);

            // The fetch may take long. Its result is discarded if the account changed or a reset
            // or range reload happened in the meantime.
            if (!IsGenerationCurrent(generation) || !string.Equals(scopeKey, ResolveCurrentAccountScopeKey(), StringComparison.Ordinal))
            {
                return;
            }

            // An empty result leaves the cache and the pending refresh set untouched.
            if (result == null || result.Count == 0) return;

            // ── Merge with existing cache; deduplicate by Ticket ──
            List<AccountHistory> merged;

            lock (_cacheLock)
            {
                if (!IsGenerationCurrent(generation))
                {
                    return;
                }

                var byTicket = new Dictionary<ulong, AccountHistory>();
                // Existing rows are merged only when the cache belongs to the same scope.
                // Otherwise the result replaces the cache.
                if (_cachedRawHistory != null && string.Equals(_accountScopeKey, scopeKey, StringComparison.Ordinal))
                {
                    foreach (var h in _cachedRawHistory) byTicket[h.Ticket] = h;
                }

                // Later records win, so a server update to a ticket replaces the cached copy.
                foreach (var h in result) byTicket[h.Ticket] = h; // new data overrides
                // Sorting by time, then by ticket, gives a stable order when timestamps are equal.
                merged = byTicket.Values.OrderBy(x => x.DateTime).ThenBy(x => x.Ticket).ToList();
            }

            // 2. Derive Positions / Pairing OPEN and CLOSE records
            var deals = merged.Where(w => w.Type == EnHistoryType.Close).ToList();
            // Keys cannot collide because merged was built from a dictionary keyed by Ticket. This
            // maps every ticket to its record, so a closing deal can find its opening record
            // through OpenTicket.
            var closeRecordsByOpenTicket = merged.ToDictionary(key => key.Ticket, value => value);

            var positions = new List<HistoryPosition>(deals.Count);
            // For each opened position, keeps only the most recent SL/TP change record. It is used
            // to fill stop levels that the other records lack.
            var latestSltpByOpenTicket = merged
                .Where(w => w.Type == EnHistoryType.SLTP && w.OpenTicket.HasValue)
                .GroupBy(w => w.OpenTicket.Value)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.DateTime).First());

            var changedCommentTickets = new List<ulong>();
            foreach (var item in merged)
            {
                // Only deals without a comment are derived. The derived text is written into the
                // shared record, so later cycles skip it once it is set.
                if (item.Type != EnHistoryType.Close || !string.IsNullOrWhiteSpace(item.Comment))
                    continue;
                item.Comment = DeriveCloseComment(item, latestSltpByOpenTicket);
                if (!string.IsNullOrWhiteSpace(item.Comment))
                    changedCommentTickets.Add(item.Ticket);
            }

            // --- Add Position rows from close pairings ---
            foreach (var rec in deals)
            {
                // A deal with no OpenTicket looks up ticket 0. A position row is created only when
                // an opening record exists in the merged set.
                if (closeRecordsByOpenTicket.TryGetValue(rec.OpenTicket.GetValueOrDefault(), out var opening))
                {
                    var position = new HistoryPosition(opening, rec);

                    // The pairing CLOSE record (rec) may not have Commission/PositionOpenCommission populated
                    // by the server — only the OPEN record carries them. Fix the commission display here.
                    var openComm = opening.Commission ?? rec.PositionOpenCommission ?? 0.0;
                    
                    // Commission is this close's share of the opening fee plus the closing fee,
                    // so the partial closes of one position add up to what was charged.
                    position.Commission = openComm * rec.Amount / opening.Amount + (rec.Commission ?? 0.0);
                    
                    // Only missing levels are filled. Values already on the pairing are never
                    // overwritten.
                    if (position.StopLoss == null || position.TakeProfit == null)
                    {
                        if (latestSltpByOpenTicket.TryGetValue(opening.Ticket, out var latestSltp))
                        {
                            if (position.StopLoss == null) position.StopLoss = latestSltp.StopLoss;
                            if (position.TakeProfit == null) position.TakeProfit = latestSltp.TakeProfit;
                        }
                    }

                    positions.Add(position);
                }
            }

            foreach (var order in merged)
            {
                // SL/TP records themselves are not filled. Other records look up by OpenTicket, or
                // by their own ticket when it is absent, so opening records match their own SL/TP
                // changes.
                if (order.Type == EnHistoryType.SLTP) continue;
                
                if (order.StopLoss == null || order.TakeProfit == null)
                {
                    var targetTicket = order.OpenTicket ?? order.Ticket;
                    if (latestSltpByOpenTicket.TryGetValue(targetTicket, out var latestSltp))
                    {
                        if (order.StopLoss == null) order.StopLoss = latestSltp.StopLoss;
                        if (order.TakeProfit == null) order.TakeProfit = latestSltp.TakeProfit;
                    }
                }
            }

            // 3. COMMIT derived collections to shared model cache under lock
            lock (_cacheLock)
            {
                if (!IsGenerationCurrent(generation))
                {
                    return;
                }

                // Cache, positions and scope are replaced together under the lock, so populate
                // never sees a cache from one fetch mixed with positions from another.
                _cachedRawHistory = merged;
                _cachedPositions = positions;
                _cacheTimestamp = DateTime.UtcNow;
                _accountScopeKey = scopeKey;
                // These tickets are only queued here. PopulateAllFromCacheAsync applies them to
                // rows already rendered and then clears the set.
                foreach (var ticket in changedCommentTickets)
                {
                    _pendingCommentRefreshTickets.Add(ticket);
                }
            }
        }

        /// <summary>
        /// Returns a close reason for a deal, or null when none can be attributed. A registered
        /// reason takes precedence. Otherwise the fill price is compared against the TP and SL
        /// levels.
        /// </summary>
        private static string? DeriveCloseComment(
            AccountHistory rec,
            Dictionary<ulong, AccountHistory> latestSltpByOpenTicket)
        {
            // 0 stands for "no opening ticket". It is never used for the SL/TP lookup below.
            var contextOpenTicket = rec.OpenTicket ?? 0;

            // User-initiated reasons (EA / mobile / web / API / terminal) are fully
            // determined by who closed the trade — capture them once and short-circuit.
            if (CloseReasonRegistry.TryGet(contextOpenTicket, out var reason)
                || CloseReasonRegistry.TryGet(rec.Ticket, out reason))
            {
                // Both the opening ticket and the deal's own ticket are checked.
                return reason;
            }

            // System-level attribution: need a fill price and at least one defined level.
            if (rec.ClosePrice is not { } fillPrice || fillPrice <= 0)
            {
                return null;
            }

            var tp = rec.TakeProfit;
            var sl = rec.StopLoss;

            // Only levels that are missing are taken from the latest SL/TP change. A level that is
            // present but zero or negative is kept, and it is then ignored below.
            if ((tp is not > 0 || sl is not > 0) && contextOpenTicket != 0
                && latestSltpByOpenTicket.TryGetValue(contextOpenTicket, out var slRec))
            {
                tp ??= slRec.TakeProfit;
                sl ??= slRec.StopLoss;
            }

            // 0.05% tolerance around the fill price; the nearer level wins.
            var tolerance = Math.Abs(fillPrice) * 0.0005;
            // An absent or non-positive level gets the maximum distance, so it can never match or
            // win.
            var tpDist = tp is > 0 ? Math.Abs(fillPrice - tp.Value) : double.MaxValue;
            var slDist = sl is > 0 ? Math.Abs(fillPrice - sl.Value) : double.MaxValue;

            // On equal distances the TP wins, because the SL test below requires a strictly
            // smaller distance.
            var isTp = tpDist <= tolerance && tpDist <= slDist;
            var isSl = slDist <= tolerance && slDist < tpDist;
            if (!isTp && !isSl)
            {
                return null;
            }

            // A missing P/L is treated as zero and reported as profit.
            var outcome = (rec.ProfitLoss ?? 0) >= 0 ? "closed with profit" : "closed with loss";
            return isTp ? $"Take Profit — {outcome}" : $"Stop Loss — {outcome}";
        }

        private async Task PopulateAllFromCacheAsync(int generation)
        {
            List<AccountHistory> deals;
            List<HistoryPosition> newPositions;
            List<AccountHistory> orders;
            List<AccountHistory> sltp;
            List<AccountHistory> transactions;
            List<AccountHistory> dealsOrders;
            var refreshDeals = new Dictionary<ulong, AccountHistory>();
            var refreshPositions = new Dictionary<ulong, HistoryPosition>();

            lock (_cacheLock)
            {
                if (!IsGenerationCurrent(generation))
                {
                    return;
                }

                var raw = _cachedRawHistory;
                var positions = _cachedPositions;
                if (raw == null) return;

                // Refreshed rows are gathered under the lock. They are applied on the UI thread
                // after the new rows are appended.
                if (_pendingCommentRefreshTickets.Count > 0)
                {
                    foreach (var item in raw)
                    {
                        if (_pendingCommentRefreshTickets.Contains(item.Ticket))
                        {
                            refreshDeals[item.Ticket] = item;
                        }
                    }

                    if (positions != null)
                    {
                        foreach (var position in positions)
                        {
                            if (_pendingCommentRefreshTickets.Contains(position.Id))
                            {
                                refreshPositions[position.Id] = position;
                            }
                        }
                    }

                    _pendingCommentRefreshTickets.Clear();
                }

                // This collection takes every record type. HashSet.Add returns false for tickets
                // already shown, so only unseen rows pass. The lambda has side effects, so it must
                // be enumerated exactly once, here, inside the lock.
                deals = raw
                    .Where(w => _seenDealsTickets.Add(w.Ticket))
                    .OrderBy(x => x.DateTime)
                    .ToList();

                // Excludes cash movements, Balance, Correction and SL/TP changes.
                orders = raw
                    .Where(w => w.Type != EnHistoryType.Adjustment
                                && w.Type != EnHistoryType.Withdrawal
                                && w.Type != EnHistoryType.Deposit
                                && w.Type != EnHistoryType.CreditIn
                                && w.Type != EnHistoryType.CreditOut
                                && w.Type != EnHistoryType.Adjustment
                                && w.Type != EnHistoryType.SLTP)
                    .Where(w => _seenOrdersTickets.Add(w.Ticket))
                    .OrderBy(x => x.DateTime)
                    .ToList();

                sltp = raw
                    .Where(w => w.Type == EnHistoryType.SLTP)
                    .Where(w => _seenSLTPTickets.Add(w.Ticket))
                    .OrderBy(x => x.DateTime)
                    .ToList();

                // Only Deposit, Withdraw, CreditIn and CreditOut appear here. Balance and
                // Correction records are not listed.
                transactions = raw
                    .Where(w => w.Type == EnHistoryType.Withdrawal
                                || w.Type == EnHistoryType.Deposit
                                || w.Type == EnHistoryType.CreditIn
                                || w.Type == EnHistoryType.CreditOut)
                    .Where(w => _seenTransactionsTickets.Add(w.Ticket))
                    .OrderBy(x => x.DateTime)
                    .ToList();

                // Positions are keyed by Id and ordered by open time rather than by close time.
                newPositions = (positions ?? Array.Empty<HistoryPosition>())
                    .Where(p => _seenPositionsTickets.Add(p.Id))
                    .OrderBy(x => x.OpenTime)
                    .ToList();

                dealsOrders = raw
                    .Where(w => !AccountHistoryFunctions.IsTransactionType(w.Type)
                               && w.Type != EnHistoryType.SLTP)
                    .Where(w => _seenDealsOrdersTickets.Add(w.Ticket))
                    .OrderBy(x => x.DateTime)
                    .ToList();
            }

            // The seen sets have already been updated for these rows. If a reset happened, it also
            // cleared the sets, so nothing stays marked as seen.
            if (!IsGenerationCurrent(generation)) return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsGenerationCurrent(generation)) return;

                foreach (var deal in deals)
                {
                    DealsItems.Add(deal);
                }
                // Each grid keeps at most 5000 rows, and the oldest are removed first. The trimmed
                // ticket stays in the seen set, so cached rows are not appended again.
                while (DealsItems.Count > 5000)
                {
                    DealsItems.RemoveAt(0);
                }

                foreach (var pos in newPositions)
                {
                    PositionsItems.Add(pos);
                }
                while (PositionsItems.Count > 5000)
                {
                    PositionsItems.RemoveAt(0);
                }

                foreach (var order in orders)
                {
                    OrdersItems.Add(order);
                }
                while (OrdersItems.Count > 5000)
                {
                    OrdersItems.RemoveAt(0);
                }

                foreach (var item in sltp)
                {
                    SLTPItems.Add(item);
                }
                while (SLTPItems.Count > 5000)
                {
                    SLTPItems.RemoveAt(0);
                }

                foreach (var tx in transactions)
                {
                    TransactionsItems.Add(tx);
                }
                while (TransactionsItems.Count > 5000)
                {
                    TransactionsItems.RemoveAt(0);
                }

                foreach (var item in dealsOrders)
                {
                    DealsOrdersItems.Add(item);
                }
                while (DealsOrdersItems.Count > 5000)
                {
                    DealsOrdersItems.RemoveAt(0);
                }

                // Apply delayed comment/metadata refreshes for rows already rendered.
                if (refreshDeals.Count > 0)
                {
                    // Replacing by index raises a Replace notification, so bound rows re-render
                    // with the updated comment.
                    for (int i = 0; i < DealsItems.Count; i++)
                    {
                        if (refreshDeals.TryGetValue(DealsItems[i].Ticket, out var updated))
                            DealsItems[i] = updated;
                    }

                    for (int i = 0; i < DealsOrdersItems.Count; i++)
                    {
                        if (refreshDeals.TryGetValue(DealsOrdersItems[i].Ticket, out var updated))
                            DealsOrdersItems[i] = updated;
                    }

                    for (int i = 0; i < OrdersItems.Count; i++)
                    {
                        if (refreshDeals.TryGetValue(OrdersItems[i].Ticket, out var updated))
                            OrdersItems[i] = updated;
                    }
                }

                if (refreshPositions.Count > 0)
                {
                    for (int i = 0; i < PositionsItems.Count; i++)
                    {
                        if (refreshPositions.TryGetValue(PositionsItems[i].Id, out var updated))
                            PositionsItems[i] = updated;
                    }
                }

                // Runs last, so the totals include the rows just added and exclude the rows just
                // trimmed.
                RecalculateFinancialSummary();
            });
        }
        
        // --- Synchronous UI Commands ---
		
        [RelayCommand] private void ShowAll() => CurrentHistoryType = HistoryType.All;
        [RelayCommand] private void ShowDeals() => CurrentHistoryType = HistoryType.Deals;
        [RelayCommand] private void ShowPositions() => CurrentHistoryType = HistoryType.Positions;
        [RelayCommand] private void ShowOrders() => CurrentHistoryType = HistoryType.Orders;
        [RelayCommand] private void ShowSLTP() => CurrentHistoryType = HistoryType.SLTP;
        [RelayCommand] private void ShowTransactions() => CurrentHistoryType = HistoryType.Transactions;
        [RelayCommand] private void ShowDealsOrders() => CurrentHistoryType = HistoryType.DealsOrders;

        // --- Asynchronous date range history loading commands ---

        [RelayCommand]
        private async Task AllHistoryAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-700), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task Last3MonthAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddMonths(-3), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task LastMonthAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddMonths(-1), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task LastDayAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task Last2DaysAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task Last4DaysAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-4), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task Last2WeeksAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddDays(-14), DateTime.UtcNow);
        }

        [RelayCommand]
        private async Task Last2MonthAsync()
        {
            await SetRangeAndReloadAsync(DateTime.UtcNow.AddMonths(-2), DateTime.UtcNow);
        }

        /// <summary>
        /// Loads history data for a custom date range.
        /// </summary>
        public Task ApplyCustomRangeAsync(DateTime fromUtc, DateTime toUtc) => SetRangeAndReloadAsync(fromUtc, toUtc);

        /// <summary>
        /// Refreshes the visibility properties and the summary when switching history types.
        /// </summary>
        private async Task SwitchHistoryTypeAsync(HistoryType type)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(IsAllVisible));
                OnPropertyChanged(nameof(IsDealsVisible));
                OnPropertyChanged(nameof(IsPositionsVisible));
                OnPropertyChanged(nameof(IsOrdersVisible));
                OnPropertyChanged(nameof(IsSLTPVisible));
                OnPropertyChanged(nameof(IsTransactionsVisible));
                OnPropertyChanged(nameof(IsDealsOrdersVisible));
                OnPropertyChanged(nameof(IsDealsOrAllVisible));
                OnPropertyChanged(nameof(IsPositionsOrAllVisible));
                OnPropertyChanged(nameof(IsOrdersOrAllVisible));
                OnPropertyChanged(nameof(IsSLTPOrAllVisible));
                OnPropertyChanged(nameof(IsTransactionsOrAllVisible));
                OnPropertyChanged(nameof(IsDealsOrdersOrAllVisible));

                RecalculateFinancialSummary();
            });
        }

        /// <summary>
        /// Starts realtime polling of account history.
        /// </summary>
        public void StartRealtime()
        {
            // Any previous loop is cancelled first, so at most one polling loop runs.
            StopRealtime();
            _cts = new CancellationTokenSource();
            // The loop is bound to the generation current at start. It exits on its own once a
            // reset or reload increments the generation.
            var generation = Volatile.Read(ref _dataGeneration);
            _ = RealtimeLoopAsync(_cts.Token, generation);
        }

        /// <summary>
        /// Stops realtime polling.
        /// </summary>
        public void StopRealtime()
        {
            // Cancel comes before Dispose, so the loop observes cancellation. Any pending
            // Task.Delay throws and ends the loop.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        private async Task RealtimeLoopAsync(CancellationToken ct, int generation)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (!IsGenerationCurrent(generation)) break;

                    // Only fetch new/recent data, not full 700-day range
                    var toUtc = DateTime.UtcNow;
                    // Incremental window: from 3 seconds before the previous end up to now.
                    var fromUtc = _fromUtc;

                    await FetchAndCacheAllAsync(fromUtc, toUtc, ct, generation);
                    await PopulateAllFromCacheAsync(generation);

                    // Move from pointer forward for next cycle
                    if (IsGenerationCurrent(generation))
                    {
                        _fromUtc = toUtc.AddSeconds(-3);
                    }

                    // A cancelled delay throws TaskCanceledException, which leaves the loop
                    // cleanly.
                    await Task.Delay(PollInterval, ct);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Back off on error, but keep trying
                    _ = ex; // suppress unused variable warning
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                }
            }
        }

        private async Task SetRangeAndReloadAsync(DateTime fromUtc, DateTime toUtc)
        {
            // Stop polling during manual range load
            StopRealtime();
            // The increment invalidates polling cycles and loads that are still in flight. The
            // returned value becomes this reload's own generation.
            var generation = Interlocked.Increment(ref _dataGeneration);
            
            // Grids are cleared before the seen sets, so no row stays on screen while its ticket
            // is forgotten.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DealsItems.Clear();
                PositionsItems.Clear();
                OrdersItems.Clear();
                SLTPItems.Clear();
                TransactionsItems.Clear();
                DealsOrdersItems.Clear();
            });

            // Reset cache since we're fetching a new full range
            lock (_cacheLock)
            {
                _cachedRawHistory = null;
                _cachedPositions = null;
                _cacheTimestamp = DateTime.MinValue;
                // The key is set to the live scope, so the fetch merges against this account only.
                _accountScopeKey = ResolveCurrentAccountScopeKey();
                ClearSeenTickets();
            }

            _fromUtc = fromUtc;
            await FetchAndCacheAllAsync(fromUtc, toUtc, CancellationToken.None, generation);
            await PopulateAllFromCacheAsync(generation);
            // Later polling continues from just before the end of this range, not from its start.
            _fromUtc = toUtc.AddSeconds(-3);

            // Restart polling
            if (IsGenerationCurrent(generation))
            {
                // Polling resumes only if no newer reset or reload started while this one ran.
                StartRealtime();
            }
        }
        

    }
}
