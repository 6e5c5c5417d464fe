/*
 * Keeps the account parameters, the signed-in client's profile and the account summary current
 * after account activity on the server. Start subscribes once to three event-bus notifications,
 * and each one calls RequestRefresh. RequestRefresh restarts one shared 500 ms one-shot timer, so
 * a burst of events leads to a single refresh. When the timer fires, RefreshAsync runs
 * RefreshCoreAsync under a non-waiting lock and replays any request that arrived during the run.
 */
using BriveTra.Account.Parameters;
using BriveTra.Client.Session;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Trading.History;

namespace GARVARIA.Infrastructure.Services
{
    public sealed class BackOfficeSyncService
    {
        private static readonly Lazy<BackOfficeSyncService> _instance =
            new(() => new BackOfficeSyncService());

        private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(500);
        private Timer? _debounceTimer;
        private int _started;
        private int _refreshQueued;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        private BackOfficeSyncService()
        {
        }

        public static BackOfficeSyncService Instance => _instance.Value;

        public event EventHandler? AccountSummaryRefreshed;

        public void Start()
        {
            // The exchange lets only the first call subscribe, so repeated Start calls cannot
            // attach handlers twice.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            var events = ManagerEventBus.Instance;
            events.AccountTransactionReceived += OnAccountTransactionReceived;
            events.AccountChanged += OnAccountChanged;
            events.Connected += OnConnected;
        }

        private void OnAccountTransactionReceived(object? sender, AccountHistory e)
        {
            RequestRefresh();
        }

        private void OnAccountChanged(object? sender, AccountChangedEventArgs e)
        {
            RequestRefresh();
        }

        private void OnConnected(object? sender, EventArgs e)
        {
            RequestRefresh();
        }

        private void RequestRefresh()
        {
            // While signed out no timer is armed; events arriving then are dropped, not queued.
            if (!AuthenticationService.Instance.IsAuthenticated)
                return;

            // Example trace: events at 0, 300 and 700 ms each push the due time 500 ms later, so
            // one refresh runs at 1200 ms.
            var timer = _debounceTimer;
            if (timer == null)
            {
                var candidate = new Timer(_ => _ = RefreshAsync(), null, DebounceDelay, Timeout.InfiniteTimeSpan);
                // CompareExchange lets only one thread's timer be stored; a thread that loses the
                // race disposes its own and reschedules the stored one.
                var original = Interlocked.CompareExchange(ref _debounceTimer, candidate, null);
                if (original != null)
                {
                    candidate.Dispose();
                    _debounceTimer?.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
                }
            }
            else
            {
                timer.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
            }
        }

        private async Task RefreshAsync()
        {
            // A zero timeout means this never waits: if a refresh is already running, the flag is
            // set and the running loop does another pass.
            if (!await _refreshLock.WaitAsync(0).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _refreshQueued, 1);
                return;
            }

            try
            {
                do
                {
                    // The flag is cleared before each pass, so only requests arriving during that
                    // pass cause a repeat.
                    Interlocked.Exchange(ref _refreshQueued, 0);
                    await RefreshCoreAsync().ConfigureAwait(false);
                } while (Interlocked.Exchange(ref _refreshQueued, 0) == 1);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private async Task RefreshCoreAsync()
        {
            var auth = AuthenticationService.Instance;
            var client = BriveTraClientService.Instance.Client;
            var clientId = auth.UserId;
            // Nothing is fetched without a signed-in user, a connected client and a valid id.
            if (!auth.IsAuthenticated || client == null || clientId is not { IsValid: true })
                return;

            try
            {
                var parameters = await RequestsApiService.FetchGeneralParametersAsync(
                    clientId.Value,
                    CancellationToken.None).ConfigureAwait(false);
                if (parameters != null)
                    ParametersCache.Instance.SetGeneralParameters(parameters);
            }
            catch
            {
                // Parameter refresh is best-effort.
            }

            try
            {
                var profile = await client.Account.GetClientV2Async(
                    clientId.Value,
                    CancellationToken.None).ConfigureAwait(false);
                if (profile != null)
                    auth.ApplyClientProfileUpdate(profile);
            }
            catch
            {
                // Profile refresh is best-effort.
            }

            try
            {
                var accountId = client.Session.AccountId;
                // Returning here skips only the summary; the parameters and profile steps have
                // already run.
                if (accountId == null)
                    return;

                var refreshed = await client.Account.UpdateAccountSummaryAsync(
                    accountId.Value,
                    CancellationToken.None).ConfigureAwait(false);

                if (refreshed != null)
                    AccountSummaryRefreshed?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Account summary refresh is best-effort.
            }
        }
    }
}
