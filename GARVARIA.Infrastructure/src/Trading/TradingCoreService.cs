/*
 * A process-wide single instance that, once attached to a connected client, builds the order
 * sender, account provider and risk manager over it. It also converts every incoming tick quote
 * into a domain Tick for the shared signal engine. Strategies started through it run in hosts that
 * share those services, so Attach must come before Start. Detach, which Attach and DisposeAsync
 * also run, unhooks the tick handler, stops every tracked host and clears the services.
 */
using GARVARIA.Application.Trading;
using GARVARIA.Domain.Models.Trading;
using BriveTra.Client.TradeClient;

namespace GARVARIA.Infrastructure.Trading
{
    /// <summary>Singleton wiring: signal engine, risk manager and strategy host to a BriveTra client.</summary>
    public sealed class TradingCoreService : IAsyncDisposable
    {
        private static TradingCoreService _instance;
        private static readonly object _lock = new();

        private BriveTraClient _client;
        /// <summary>
        /// The delegate is kept so that exactly the subscribed instance can be removed in Detach.
        /// </summary>
        private EventHandler<BriveTra.Core.Models.Market.Ticks.MarketTickQuote> _tickHandler;
        private readonly List<StrategyHost> _hosts = new();

        public SignalEngine Signals { get; } = new();
        /// <summary>
        /// RiskManager receives this object at Attach, so assigning a new object afterwards does
        /// not affect the current Risk.
        /// </summary>
        public RiskSettings RiskSettings { get; set; } = new();

        private TradingCoreService()
        {
        }

        public IOrderSender Orders { get; private set; }
        public IAccountProvider Account { get; private set; }
        public RiskManager Risk { get; private set; }

        public static TradingCoreService Instance
        {
            get
            {
                // Double-checked locking: the fast path skips the lock once the instance exists.
                if (_instance is not null) return _instance;
                lock (_lock)
                {
                    _instance ??= new TradingCoreService();
                }
                return _instance;
            }
        }

        public bool IsAttached => _client is not null;

        public async ValueTask DisposeAsync()
        {
            // Ticks and hosts are shut down before the signal engine is disposed.
            Detach();
            await Signals.DisposeAsync().ConfigureAwait(false);
        }

        public event Action<StrategyHost> StrategyStarted;

        /// <summary>Wires services to a connected BriveTra client. Must be called before strategies are started.</summary>
        public void Attach(BriveTraClient client)
        {
            // Releases any previous client first, so re-attaching never leaves two tick
            // subscriptions or orphaned hosts.
            Detach();
            _client = client;
            Orders = new BriveTraOrderSender(client);
            Account = new BriveTraAccountProvider(client);
            Risk = new RiskManager(Account, RiskSettings);

            _tickHandler = OnTick;
            client.MarketData.TickReceived += _tickHandler;
        }

        public void Detach()
        {
            if (_client is not null && _tickHandler is not null)
            {
                _client.MarketData.TickReceived -= _tickHandler;
            }
            foreach (var host in _hosts)
            {
                host.Stop();
            }
            _hosts.Clear();
            _tickHandler = null;
            _client = null;
            // Cleared services are what Start checks to reject use while detached.
            Orders = null!;
            Account = null!;
            Risk = null!;
        }

        /// <summary>Starts a strategy as a managed host.</summary>
        public StrategyHost Start(StrategyBase strategy)
        {
            if (Orders is null || Account is null || Risk is null)
            {
                throw new InvalidOperationException("TradingCoreService is not attached to a client.");
            }
            var host = new StrategyHost(strategy, Signals, Orders, Risk, Account);
            host.Start();
            // The host is tracked only after its Start returns, so a throwing start is not added.
            _hosts.Add(host);
            StrategyStarted?.Invoke(host);
            return host;
        }

        public void Stop(StrategyHost host)
        {
            host.Stop();
            // The host is stopped even if it is not in the tracked list.
            _hosts.Remove(host);
        }

        private void OnTick(object sender, BriveTra.Core.Models.Market.Ticks.MarketTickQuote q)
        {
            // Ticks that arrive after Detach are dropped.
            if (_client is null || q is null) return;
            var name = _client.MarketData.GetCachedSymbol(q.SymbolId)?.Name ?? q.SymbolName;
            var tick = new Domain.Models.Trading.Tick(
                name,
                (decimal)q.Bid,
                (decimal)q.Ask,
                0,
                q.Timestamp == default ? DateTime.UtcNow : q.Timestamp);
            Signals.Publish(ref tick);
        }
    }
}
