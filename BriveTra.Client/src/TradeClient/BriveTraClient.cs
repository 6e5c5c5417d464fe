/*
 * Keeps an in-memory picture of one trading account in step with the server, and raises every
 * change on Session.EventHandler. The constructor builds one REST client, one events WebSocket and
 * the repositories, services and facades around them. It then wires typed handlers that write
 * pushed socket events into the repositories before raising events. LoginAsync has to run before
 * anything else: it sets the token, picks the account, connects and subscribes the socket, loads
 * data and starts a ten-second poll that diffs server lists against the repositories. A socket
 * drop starts a reconnect loop that refreshes the token, or logs in again, and then reloads.
 * LogoutAsync and Dispose stop the loop, the market-data hub, the socket and the poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Account.Authentication;
using BriveTra.Account.Balance;
using BriveTra.Account.Parameters;
using BriveTra.Account.Profile;
using BriveTra.Client.Facades;
using BriveTra.Client.Session;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Account.Authentication;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Common;
using BriveTra.Core.Models.Common.Requests;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Http;
using BriveTra.Infrastructure.Http.Configuration;
using BriveTra.Infrastructure.Logging;
using BriveTra.Infrastructure.WebSocket;
using BriveTra.Infrastructure.WebSocket.Configuration;
using BriveTra.Infrastructure.WebSocket.Handlers;
using BriveTra.MarketData.Candles;
using BriveTra.MarketData.Ticks;
using BriveTra.Notifications.Alerts;
using BriveTra.Notifications.Mails;
using BriveTra.Notifications.News;
using BriveTra.Trading.Batch;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Orders.MarketOrders;
using BriveTra.Trading.Orders.PendingOrders;
using BriveTra.Trading.Orders.SLTPOrders;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using BriveTra.Utilities.Services;

namespace BriveTra.Client.TradeClient
{
    /// <summary>
    /// Main BriveTraClient class that orchestrates all components
    /// </summary>
    public class BriveTraClient : IDisposable
    {
        /// <summary>
        /// Created through AuthenticationService.Initialize on the same REST client as everything
        /// else. Its TokenRefreshed event is hooked in the constructor and unhooked in Dispose, so
        /// every token it issues reaches the socket and the hub too.
        /// </summary>
        private readonly AuthenticationService _authService;
        /// <summary>
        /// Checked for null at construction. InitializeSignalRAsync passes it, with a token, to the
        /// market-data hub manager on each call.
        /// </summary>
        private readonly string _baseUrl;
        private readonly FileLogger _logger;
        /// <summary>
        /// Written by the market order socket handler. The poll reads it only to build a map that
        /// is then discarded.
        /// </summary>
        private readonly MarketOrderRepository _marketOrderRepository;
        /// <summary>
        /// Written by both the pending order socket handler and the poll. The poll reads it as the
        /// previous snapshot for its diff.
        /// </summary>
        private readonly PendingOrderRepository _pendingOrderRepository;
        private readonly PositionCalculator _positionCalculator;
        private readonly PositionService _positionService;
        /// <summary>
        /// The one position store shared by the order, SL/TP, position and batch services. The
        /// socket handler and the poll both write to it. The tick path reads it to recompute
        /// profit, and InitializeSignalRAsync reads it to pick which symbols to subscribe.
        /// </summary>
        private readonly IPositionRepository _positionRepository;
        private readonly RestApiClient _restApiClient;
        private readonly ServerTimeService _serverTimeService;
        /// <summary>
        /// Holds SL/TP orders from socket events and from polling. It is also passed to
        /// SLTPOrderService at construction.
        /// </summary>
        private readonly SLTPOrderRepository _sltpOrderRepository;
        private readonly SLTPOrderService _sltpOrderService;
        /// <summary>
        /// The only connection that LoginAsync requires. If it fails to connect, login ends with a
        /// logout and a null result. Its StateChanged event drives the reconnect loop.
        /// </summary>
        private readonly WebSocketClient _eventsWebSocket;
        private readonly AccountWebSocketHandler _accountHandler;
        private readonly AlertWebSocketHandler _alertHandler;
        private readonly MailWebSocketHandler _mailHandler;
        private readonly MarketOrderService _marketOrderService;
        private readonly OrderWebSocketHandler _orderHandler;
        private readonly PendingOrderService _pendingOrderService;
        private readonly PositionWebSocketHandler _positionHandler;
        private readonly SymbolWebSocketHandler _symbolHandler;
        private readonly SymbolParametersWebSocketHandler _symbolParametersHandler;
        /// <summary>
        /// Takes each decoded socket message and dispatches it to the seven typed handlers given in
        /// the constructor. Those handlers raise the events subscribed below.
        /// </summary>
        private readonly UnifiedEventWebSocketHandler _unifiedEventHandler;
        /// <summary>
        /// Set at the very start of Dispose, so a second call returns at once. Background paths
        /// such as the state-change handler, the reconnect loop, token propagation and the delayed
        /// hub start also check it and stop.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Set at the start of logout and cleared at the start of login. While it is set, the
        /// socket's own disconnect cannot start a reconnect loop, and the background hub start
        /// after login does nothing.
        /// </summary>
        private bool _isLoggingOut;
        /// <summary>
        /// Set when the socket drops while authenticated. It is consumed on the next Connected
        /// state, which schedules one background resync.
        /// </summary>
        private bool _pendingDataSync;
        // The credentials of the running session, for a reconnect that finds it unknown to the server.
        private (string Username, string Password)? _credentials;
        /// <summary>
        /// Cancels the running reconnect loop. It is replaced under _reconnectLock each time a loop
        /// starts and set to null when one stops.
        /// </summary>
        private CancellationTokenSource _reconnectCts;
        /// <summary>
        /// The running reconnect loop. While it is not completed, StartReconnectLoop does nothing,
        /// so at most one loop runs at a time.
        /// </summary>
        private Task _reconnectTask;
        /// <summary>
        /// Cancels the polling loop. StopTradingPollingAsync cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _tradingPollingCts;
        /// <summary>
        /// The running polling loop. While it is not completed, StartTradingPolling does nothing.
        /// </summary>
        private Task _tradingPollingTask;
        /// <summary>
        /// Guards the two reconnect fields together, so a start and a stop from different threads
        /// cannot leave a task with no token source.
        /// </summary>
        private readonly object _reconnectLock = new();
        /// <summary>
        /// Lets only one token propagation run at a time, so two refreshes cannot interleave and
        /// leave the REST client, the socket and the hub with different tokens. Dispose disposes
        /// it.
        /// </summary>
        private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);

        /// <summary>
        /// The period of the polling PeriodicTimer. The first poll runs one full interval after
        /// StartTradingPolling, not at once.
        /// </summary>
        private static readonly TimeSpan TradingPollingInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The pause after a failed reconnect attempt. Attempts therefore repeat about once per
        /// second plus the time each attempt takes.
        /// </summary>
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Builds the parts in dependency order: the REST client first, because almost every
        /// service takes it, then repositories, calculators, services, handlers and facades. The
        /// handler lambdas capture several locals (symbolRepository, the caches, alertService,
        /// mailService, balanceService), which stay alive as long as the handlers do. Nothing
        /// connects here. Socket messages can only arrive after LoginAsync connects, so the lambdas
        /// that use Trading and Session run only after both are assigned further down.
        /// </summary>
        internal BriveTraClient(HttpConfig httpConfig, WebSocketConfig eventsWsConfig)
        {
            _logger = LogManager.Instance.GetLogger("BriveTraClient");
            // A missing base URL fails construction with ArgumentNullException naming BaseUrl,
            // before any client or service is created.
            _baseUrl = httpConfig.BaseUrl ?? throw new ArgumentNullException(nameof(httpConfig.BaseUrl));

            // Initialize HTTP client
            _restApiClient = new RestApiClient(httpConfig);

            // Initialize unified WebSocket client
            _eventsWebSocket = new WebSocketClient(eventsWsConfig);

            // Initialize services
            _authService = AuthenticationService.Initialize(_restApiClient);
            // Every token the auth service refreshes on its own goes through
            // HandleTokenRefreshedAsync. ReconnectAsync also calls that method directly after a
            // fresh login.
            _authService.TokenRefreshed += HandleTokenRefreshedAsync;
            // TickService, SymbolRepository, SymbolParametersCache and BalanceService are taken
            // from their Instance properties rather than created here. This client reads and
            // writes their state without creating or disposing them.
            var tickService = TickService.Instance;
            var symbolRepository = SymbolRepository.Instance;
            var symbolService = new SymbolService(_restApiClient, symbolRepository);
            var candleService = new CandleService(_restApiClient);
            _marketOrderRepository = new MarketOrderRepository();
            _pendingOrderRepository = new PendingOrderRepository();
            _sltpOrderRepository = new SLTPOrderRepository();
            _positionRepository = new PositionRepository();
            var profitCalculator = new ProfitCalculator();
            var marginCalculator = new MarginCalculator();
            // Margin and profit both come from this calculator. It looks symbols up in the same
            // symbol repository that symbol socket events keep current.
            _positionCalculator = new PositionCalculator(profitCalculator, marginCalculator, symbolRepository);
            var symbolParametersCache = SymbolParametersCache.Instance;
            _marketOrderService = new MarketOrderService(_restApiClient, _positionRepository, symbolRepository);
            _pendingOrderService = new PendingOrderService(_restApiClient, _pendingOrderRepository, symbolRepository);
            _sltpOrderService = new SLTPOrderService(_restApiClient, _sltpOrderRepository, _positionRepository, symbolRepository);
            _positionService = new PositionService(_restApiClient, _positionRepository, _positionCalculator, symbolRepository);
            // Batch operations act on the same position repository as the single-position
            // services.
            var batchOperations = new BatchOperations(_positionRepository);
            var batchOrderService = new BatchOrderService(_restApiClient, _positionRepository, batchOperations);
            var accountService = new AccountService(_restApiClient);
            var balanceService = BalanceService.Instance;
            var generalParametersService = new GeneralParametersService(_restApiClient);
            var symbolParametersService = new SymbolParametersService(_restApiClient);
            var alertRepository = new AlertRepository();
            var alertService = new AlertService(_restApiClient, alertRepository);
            var mailService = new MailService(_restApiClient);
            var newsRepository = new NewsRepository();
            var newsService = new NewsService(_restApiClient, newsRepository);

            // Initialize server time service
            _serverTimeService = new ServerTimeService(_restApiClient);

            // Initialize WebSocket handlers
            _positionHandler = new PositionWebSocketHandler();
            _orderHandler = new OrderWebSocketHandler();
            _alertHandler = new AlertWebSocketHandler();
            _mailHandler = new MailWebSocketHandler();
            _accountHandler = new AccountWebSocketHandler();
            _symbolHandler = new SymbolWebSocketHandler();
            _symbolParametersHandler = new SymbolParametersWebSocketHandler();

            // Initialize unified event handler
            _unifiedEventHandler = new UnifiedEventWebSocketHandler(
                _positionHandler,
                _orderHandler,
                _alertHandler,
                _mailHandler,
                _accountHandler,
                _symbolHandler,
                _symbolParametersHandler
            );

            // Subscribe to position events from unified handler
            _positionHandler.PositionReceived += (sender, args) =>
            {
                // New and Update both upsert the position. Only New fills in symbol digits and
                // computes margin locally, so an Update keeps whatever UsedMargin and digits its
                // payload carries.
                if (args.EventType == PositionEventType.New || args.EventType == PositionEventType.Update)
                {
                    if (args.Position != null)
                    {
                        if (args.EventType == PositionEventType.New)
                        {
                            // If the symbol is not yet in the repository, for example before the
                            // symbol list has loaded, the position is still stored and announced,
                            // but without digits or margin.
                            var symbol = symbolRepository.Get(args.Position.SymbolId);
                            if (symbol != null)
                            {
                                // Update position with symbol digits for price rounding
                                args.Position.SymbolDigits = symbol.Digits;

                                // Without parameters for the symbol the margin step is skipped and
                                // only a warning is logged. The position is still stored below.
                                var symbolParameters = symbolParametersCache.Get(symbol.Id);
                                if (symbolParameters == null)
                                {
                                    _logger.Warning(
                                        $"SymbolParameters not found for symbol {symbol.Name} (ID: {symbol.Id}) for new position {args.Position.Id}. Skipping margin calculation. This may happen due to network issues during login.");
                                }
                                else
                                {
                                    // A reference symbol that the repository does not know yields
                                    // null for both the symbol and its parameters. The calculator
                                    // then gets nulls for the reference side rather than failing
                                    // here.
                                    var referenceSymbol = symbolRepository.Get(symbol.ReferenceSymbolId);
                                    var referenceSymbolParameters = referenceSymbol == null
                                        ? null
                                        : symbolParametersCache.Get(symbol.ReferenceSymbolId);
                                    _positionCalculator.CalculatePositionMargin(args.Position, symbol, symbolParameters, referenceSymbol, referenceSymbolParameters);
                                }
                            }
                        }

                        // The repository is updated before the events are raised, so a subscriber
                        // that reads the repository in its callback already sees the new state.
                        _positionRepository.AddOrUpdate(args.Position);
                        Session.EventHandler.OnPositionUpdated(args.Position);
                        Session.EventHandler.OnPositionChanged(
                            args.EventType == PositionEventType.New
                                ? EnEventType.NewPosition
                                : EnEventType.UpdatePosition,
                            args.Position);

                        // Auto-subscribe to symbol for new positions
                        if (args.EventType == PositionEventType.New)
                        {
                            // Runs on a background task so the socket message handler does not
                            // wait on the hub, and failures are only logged. The symbol is marked
                            // as holding an open position even when it is already subscribed, so
                            // the close path can unmark it later.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var symbolId = args.Position.SymbolId;

                                    // Mark this symbol as having open positions
                                    Infrastructure.SignalR.MarketDataHubManager.Instance
                                        .MarkSymbolsAsOpenPosition(new[] { symbolId });

                                    if (!Infrastructure.SignalR.MarketDataHubManager.Instance.IsSubscribed(symbolId))
                                    {
                                        await Infrastructure.SignalR.MarketDataHubManager.Instance
                                            .SubscribeToSymbolsAsync(new[] { symbolId });
                                        _logger.Info($"Auto-subscribed to symbol {symbolId} for new position {args.Position.Id}");
                                    }
                                    else
                                    {
                                        _logger.Info($"Symbol {symbolId} already subscribed for new position {args.Position.Id}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Warning("Failed to auto-subscribe to symbol for new position", ex);
                                }
                            });
                        }
                    }
                }
                else if (args.EventType == PositionEventType.Close)
                {
                    // Zero or negative ids are ignored. For any other id, the trading facade is
                    // notified even if the position is not in the repository.
                    if (args.PositionId.Value > 0)
                    {
                        Trading.NotifyPositionClosed(args.PositionId);
                        // The position is read before Remove, because it cannot be read
                        // afterwards. Events fire only when Remove reports that it removed
                        // something, so a close for an unknown id raises no events.
                        var previous = _positionRepository.Get(args.PositionId) ?? new Position { Id = args.PositionId };
                        if (_positionRepository.Remove(args.PositionId))
                        {
                            Session.EventHandler.OnPositionClosed(previous);
                            Session.EventHandler.OnPositionChanged(EnEventType.ClosePosition, previous);

                            // Check if symbol should be unsubscribed (no other positions for this symbol)
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    var symbolId = previous.SymbolId;
                                    // This runs after Remove, so the closed position is not
                                    // counted. Example: close one of two positions on symbol 12,
                                    // one remains, and the symbol stays marked; close the last one
                                    // and it is unmarked.
                                    var remainingPositions = _positionRepository.GetBySymbolId(previous.SymbolId);
                                    if (!remainingPositions.Any())
                                    {
                                        // No more positions for this symbol, unmark as open position
                                        // Don't unsubscribe yet - let the grace period handle it
                                        Infrastructure.SignalR.MarketDataHubManager.Instance
                                            .UnmarkSymbolsAsOpenPosition(new[] { symbolId });
                                        _logger.Info($"Unmarked symbol {symbolId} as no more open positions");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Warning("Failed to unmark symbol for closed position", ex);
                                }
                            });
                        }
                    }
                }
            };

            // Subscribe to order events from unified handler
            _orderHandler.MarketOrderReceived += (sender, args) =>
            {
                // New and Update upsert the market order and raise both events. The event type
                // tells a subscriber whether the order is new or changed.
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        _marketOrderRepository.AddOrUpdate(args.Order);
                        Session.EventHandler.OnOrderExecuted(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New
                                ? EnEventType.NewMarketOrder
                                : EnEventType.UpdateMarketOrder,
                            args.Order);

                        // Auto-accept re-quoted orders
                        if (IsPriceChangedRequote(args.Order.Status))
                        {
                            // A price-changed requote status triggers an automatic accept at the
                            // new price. Close confirmations are extended first, on the handler
                            // thread. The accept then runs in the background with
                            // CancellationToken.None, so no caller can cancel it. Each New or
                            // Update event that carries such a status triggers another accept.
                            Trading.ExtendAllCloseConfirmations();
                            // The id is copied before Task.Run so the background task does not
                            // read the event arguments later.
                            var orderId = args.Order.Id;
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // The accept call takes the raw numeric id. A failed response
                                    // is only logged as a warning, and nothing is retried.
                                    var acceptResponse = await _marketOrderService
                                        .AcceptOrderAsync(orderId.Value, CancellationToken.None)
                                        .ConfigureAwait(false);

                                    if (!acceptResponse.Success)
                                    {
                                        _logger.Warning(
                                            $"Failed to auto-accept re-quoted order {orderId}: {acceptResponse.Message}");
                                    }
                                    else
                                    {
                                        _logger.Info($"Auto-accepted re-quoted order {orderId} at new price");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Warning($"Error auto-accepting re-quoted order {orderId}", ex);
                                }
                            });
                        }
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    // Invalid ids are ignored. Events fire only when the order was in the
                    // repository, because both Remove and the earlier Get must succeed.
                    if (args.OrderId.IsValid)
                    {
                        var previous = _marketOrderRepository.Get(args.OrderId);
                        if (_marketOrderRepository.Remove(args.OrderId))
                        {
                            if (previous != null)
                            {
                                Session.EventHandler.OnOrderClosed(previous);
                                Session.EventHandler.OnOrderChanged(EnEventType.DeleteAcceptedMarketOrder, previous);
                            }
                        }
                    }
                }
            };

            _orderHandler.PendingOrderReceived += (sender, args) =>
            {
                // Same pattern as market orders: upsert, then OnPendingOrderCreated for both New
                // and Update, with the event type telling them apart.
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        _pendingOrderRepository.AddOrUpdate(args.Order);
                        Session.EventHandler.OnPendingOrderCreated(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New
                                ? EnEventType.NewPendingOrder
                                : EnEventType.UpdatePendingOrder,
                            pendingOrder: args.Order);
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    if (args.OrderId.IsValid)
                    {
                        var previous = _pendingOrderRepository.Get(args.OrderId);
                        // The order read before removal is what subscribers receive. A delete for
                        // an order that was never stored raises nothing.
                        if (_pendingOrderRepository.Remove(args.OrderId))
                        {
                            if (previous != null)
                            {
                                Session.EventHandler.OnPendingOrderCancelled(previous);
                                Session.EventHandler.OnOrderChanged(EnEventType.DeletePendingOrder, pendingOrder: previous);
                            }
                        }
                    }
                }
            };

            _orderHandler.SLTPOrderReceived += (sender, args) =>
            {
                // SL/TP orders follow the same upsert-then-notify pattern. OnSLTPOrderUpdated
                // fires for both New and Update.
                if (args.EventType == OrderEventType.New || args.EventType == OrderEventType.Update)
                {
                    if (args.Order != null)
                    {
                        _sltpOrderRepository.AddOrUpdate(args.Order);
                        Session.EventHandler.OnSLTPOrderUpdated(args.Order);
                        Session.EventHandler.OnOrderChanged(
                            args.EventType == OrderEventType.New
                                ? EnEventType.NewSLTPOrder
                                : EnEventType.UpdateSLTPOrder,
                            sltpOrder: args.Order);
                    }
                }
                else if (args.EventType == OrderEventType.Delete)
                {
                    if (args.OrderId.IsValid)
                    {
                        var previous = _sltpOrderRepository.Get(args.OrderId);
                        // Removal gates the events, so a delete that arrives after the poll has
                        // already removed the order raises nothing a second time.
                        if (_sltpOrderRepository.Remove(args.OrderId))
                        {
                            if (previous != null)
                            {
                                Session.EventHandler.OnSLTPOrderDeleted(previous);
                                Session.EventHandler.OnOrderChanged(EnEventType.DeleteSLTPOrder, sltpOrder: previous);
                            }
                        }
                    }
                }
            };

            // Subscribe to alert events from unified handler
            _alertHandler.AlertReceived += (sender, args) =>
            {
                // New and Update alerts go through alertService rather than straight into the
                // repository.
                if (args.EventType == AlertEventType.New || args.EventType == AlertEventType.Update)
                {
                    if (args.Alert != null)
                        alertService.OnAlertReceived(args.Alert);
                }
                else if (args.EventType == AlertEventType.Delete)
                {
                    // Deletes remove the alert from the repository directly, and this handler
                    // raises no event for them.
                    if (args.AlertId > 0)
                        alertRepository.Remove(args.AlertId);
                }
            };

            // Subscribe to mail events from unified handler
            _mailHandler.MailReceived += (sender, args) =>
            {
                // Only New mails with a payload are handled. Every other mail event type is
                // ignored.
                if (args.EventType == MailEventType.New && args.Mail != null)
                {
                    mailService.OnMailReceived(args.Mail);
                }
            };

            // Subscribe to account events
            _accountHandler.AccountSummaryReceived += (sender, args) =>
            {
                // A summary event without a payload is dropped. Otherwise the balance service is
                // updated before subscribers are told.
                if (args.Summary == null)
                {
                    return;
                }

                balanceService.UpdateAccountSummary(args.Summary);
                Session.EventHandler.OnAccountSummaryUpdated(args.Summary);
            };

            _accountHandler.AccountHistoryReceived += (sender, args) =>
            {
                if (args.History == null)
                {
                    return;
                }

                // History entries are only forwarded. Nothing stores them here.
                Session.EventHandler.OnAccountTransactionReceived(args.History);
            };

            // Subscribe to symbol events from unified handler
            _symbolHandler.SymbolReceived += (sender, args) =>
            {
                // New and Update both upsert the symbol and differ only in the event type raised.
                // Delete raises the event with a null symbol and the id instead.
                switch (args.EventType)
                {
                    case SymbolEventType.New:
                        if (args.Symbol != null)
                        {
                            symbolRepository.AddOrUpdate(args.Symbol);
                            Session.EventHandler.OnSymbolChanged(EnEventType.NewSymbol, args.Symbol);
                        }

                        break;
                    case SymbolEventType.Update:
                        if (args.Symbol != null)
                        {
                            symbolRepository.AddOrUpdate(args.Symbol);
                            Session.EventHandler.OnSymbolChanged(EnEventType.UpdateSymbol, args.Symbol);
                        }

                        break;
                    case SymbolEventType.Delete:
                        if (args.SymbolId.IsValid)
                        {
                            symbolRepository.Remove(args.SymbolId);
                            Session.EventHandler.OnSymbolChanged(EnEventType.DeleteSymbol, null, args.SymbolId);
                        }
                        break;
                    default:
                        break;
                }
            };

            _symbolParametersHandler.SymbolParametersReceived += (sender, args) =>
            {
                // Three payload shapes are handled: a single updated entry, a whole list, or
                // neither. A single entry is written to both ParametersCache and
                // symbolParametersCache before the event.
                if (args.EventType == SymbolParametersEventType.Update)
                {
                    if (args.SymbolParameters == null)
                    {
                        return;
                    }

                    ParametersCache.Instance.AddOrUpdateSymbolParameter(args.SymbolParameters);
                    symbolParametersCache.AddOrUpdate(args.SymbolParameters);
                    Session.EventHandler.OnSymbolParametersChanged(EnEventType.UpdateClientSymbolParameters, args.SymbolParameters);
                    return;
                }

                if (args.SymbolParametersList != null)
                {
                    // A full list replaces the contents of both caches. The event carries the list
                    // exactly as received.
                    ParametersCache.Instance.SetSymbolParameters(args.SymbolParametersList.ToList());
                    symbolParametersCache.ReplaceAll(args.SymbolParametersList);
                    Session.EventHandler.OnSymbolParametersChanged(EnEventType.AllClientSymbolsParametersChanged,
                        symbolParametersList: args.SymbolParametersList);
                    return;
                }

                // Some servers notify change without inline payload. Refresh full list.
                _ = Task.Run(() => RefreshAllSymbolParametersAsync(CancellationToken.None));
            };

            // Initialize session
            Session = new ClientSession();

            // Initialize sub-clients
            Trading = new TradingFacade(_marketOrderService, _pendingOrderService, _sltpOrderService, _positionService, batchOrderService);
            // The facades wrap the services built above. MarketData and Notifications then have
            // their events forwarded to the session in SetupEventForwarding.
            MarketData = new MarketDataFacade(tickService, symbolService, candleService);
            Account = new AccountFacade(_authService, accountService, balanceService, generalParametersService, symbolParametersService);
            Notifications = new NotificationFacade(alertService, mailService, newsService);

            // Setup WebSocket event handlers
            SetupWebSocketHandlers();

            // Setup event forwarding
            SetupEventForwarding();

            _logger.Info("BriveTraClient initialized successfully");
        }

        /// <summary>
        /// Gets the client session object
        /// </summary>
        public ClientSession Session { get; }

        /// <summary>
        /// Gets the trading facade object.
        /// </summary>
        public TradingFacade Trading { get; }

        /// <summary>
        /// Gets the market data facade object.
        /// </summary>
        public MarketDataFacade MarketData { get; }

        /// <summary>
        /// Gets the account facade object.
        /// </summary>
        public AccountFacade Account { get; }

        /// <summary>
        /// Gets the notification facade object.
        /// </summary>
        public NotificationFacade Notifications { get; }

        /// <summary>
        /// Gets whether the client is connected to events WebSocket
        /// </summary>
        public bool IsConnected => Session.IsConnected;

        /// <summary>
        /// Gets whether the client is authenticated
        /// </summary>
        public bool IsAuthenticated => Session.IsAuthenticated;

        /// <summary>
        /// Disposes the client and all its resources
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return at once because of the flag set next.
            if (_disposed)
                return;

            // Set before teardown, so the socket's own disconnect below cannot start a reconnect
            // loop, and any token refresh that arrives later returns early.
            _disposed = true;

            _logger.Info("Disposing BriveTraClient...");

            // Clean up WebSocket connections
            try
            {
                // Cancels the reconnect loop's token without waiting for the loop. The loop sees
                // _disposed or the cancellation and ends.
                StopReconnectLoop();
                // Dispose blocks on async teardown. Polling stops before the socket disconnects,
                // and any failure in either is only logged. The shared market-data hub stops
                // too, as at logout, so it does not run on with this client's session.
                StopTradingPollingAsync().GetAwaiter().GetResult();
                StopSignalRAsync(CancellationToken.None).GetAwaiter().GetResult();
                DisconnectWebSocketsAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Warning("Error during WebSocket cleanup", ex);
            }

            // Unhooked before the REST client is disposed, so a late refresh from the auth service
            // is no longer routed here.
            _authService.TokenRefreshed -= HandleTokenRefreshedAsync;
            _eventsWebSocket?.Dispose();
            _restApiClient?.Dispose();
            _tokenRefreshLock.Dispose();
            // The session is cleared last, after every connection and client has been released.
            Session.Clear();

            _logger.Info("BriveTraClient disposed");
        }

        /// <summary>
        /// Raised after each token propagation, even if updating the sockets failed. Exceptions
        /// thrown by subscribers are caught and logged, so they cannot break a refresh.
        /// </summary>
        public event Action<string> AccessTokenRefreshed;

        /// <summary>
        /// Login with username and password, then connect WebSockets
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            // Order matters here: authenticate, set the REST token, choose the account, start
            // loading data, connect the socket, subscribe the account, wait for the data, start
            // polling, and start the market-data hub in the background. Exceptions are logged,
            // recorded on the session and rethrown.
            try
            {
                _logger.Info($"Login attempt for user: {username}");
                // Clears the flag left by an earlier logout. Without this, the reconnect loop and
                // the background hub start would stay suppressed after logging in again.
                _isLoggingOut = false;

                Session.StartAuthenticating();

                var loginResponse = await _authService.LoginAsync(username, password, true, cancellationToken);

                // A missing response or empty token returns null instead of throwing. Callers must
                // treat null as failure.
                if (loginResponse == null || string.IsNullOrEmpty(loginResponse.Token))
                {
                    _logger.Error("Login failed: Invalid response from server");
                    return null;
                }

                // Set HTTP client token
                _restApiClient.SetAuthToken(loginResponse.Token);
                Account.SetCurrentProfile(loginResponse.Client);
                // The credentials are kept only once a token is in hand. ReconnectAsync uses them
                // to log in again when the server refuses a token refresh.
                _credentials = (username, password);

                // The account comes from the login user name when it parses as an unsigned number.
                // Example: "1042" selects account 1042. A name such as "trader1" or "0" falls back
                // to the first accessible account, and to 0 if the list is empty.
                var selectedAccountId = new AccountId(0);
                if (ulong.TryParse(loginResponse.Client.UserName, out var parsedAccountId))
                {
                    selectedAccountId = new AccountId(parsedAccountId);
                }

                if (selectedAccountId.Value == 0)
                {
                    var accessibleAccounts = await Account.GetAccessibleAccountsAsync(cancellationToken);
                    selectedAccountId = accessibleAccounts.FirstOrDefault()?.Id ?? new AccountId(0);
                }

                var clientId = loginResponse.Client.Id;

                Session.SetAuthenticatedInfo(username, selectedAccountId, clientId);

                Account.SetCurrentAccountId(selectedAccountId);
                Trading.SetAccountId(selectedAccountId);

                // Started without awaiting, so the seven REST loads overlap the socket connection
                // and subscription. LoadInitialDataAsync catches its own failures, so awaiting it
                // later does not throw.
                var initialDataTask = LoadInitialDataAsync(clientId, selectedAccountId, cancellationToken);

                var socketsConnected =
                    await ConnectWebSocketsAsync(loginResponse.Token, cancellationToken, throwOnFailure: false);

                if (socketsConnected)
                {
                    // The account is subscribed only once the socket is connected. A failing
                    // subscribe request throws, so the whole login ends in the catch below.
                    await SubscribeToWebSocketAsync(selectedAccountId, cancellationToken);
                }

                await initialDataTask;

                // Without the socket, the session is fully logged out (unsubscribe, disconnect,
                // server logout, token cleared) and null is returned. This happens only after the
                // initial data has finished loading.
                if (!socketsConnected)
                {
                    _logger.Warning("Login completed without WebSocket connectivity");
                    await LogoutAsync(cancellationToken);
                    return null;
                }

                // Open trading data polling after successful login/reconnect path.
                StartTradingPolling();

                // SignalR market-data connection is useful but must not make events.stream login fail.
                var signalRToken = loginResponse.Token;
                // The logout and dispose flags are checked once when this task starts. The hub
                // start uses CancellationToken.None, so a logout that begins during it does not
                // interrupt it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (_isLoggingOut || _disposed)
                            return;

                        await InitializeSignalRAsync(signalRToken, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Background SignalR initialization failed; connection monitor will retry", ex);
                    }
                });

                _logger.Info($"Login successful for user: {username}");
                return loginResponse;
            }
            catch (Exception ex)
            {
                // Every failure, including a cancelled token, is logged and recorded on the
                // session before it is rethrown to the caller.
                _logger.Error($"Login failed for user: {username}", ex);
                Session.HandleError(ex, "Login failed");
                throw;
            }
        }

        /// <summary>
        /// Logout and disconnect WebSocket
        /// </summary>
        public async Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            // Read before anything is cleared, because the unsubscribe request below needs the
            // account that is being left.
            var sessionAccountId = Account.GetCurrentAccountId();
            try
            {
                _logger.Info("Logout requested");
                // The flag is set and the loop stopped before any disconnect, so the socket's
                // Disconnected state during logout is ignored and does not restart reconnects.
                _isLoggingOut = true;
                StopReconnectLoop();

                Session.StartDisconnecting();

                // The unsubscribe is sent over REST while the token is still valid, since it is
                // cleared further down. A failure is only logged, so logout continues.
                await TryUnsubscribeFromWebSocketAsync(sessionAccountId, cancellationToken);
                // Stop SignalR connection
                await StopSignalRAsync(cancellationToken);

                // Disconnect WebSockets
                await DisconnectWebSocketsAsync(cancellationToken);

                // Polling stops after the socket, so one poll cycle may still run in between. Its
                // errors are logged inside the poll itself.
                await StopTradingPollingAsync();

                // Logout from HTTP service
                await _authService.LogoutAsync(cancellationToken);

                // Clear HTTP client token
                _restApiClient.ClearAuthToken();
                // Dropping the credentials means a later failed token refresh cannot log in again.
                // ReconnectAsync then throws instead.
                _credentials = null;

                // Clear account balance data
                Account.ClearAccountBalance();
                Account.ClearCurrentProfile();

                Session.Disconnected();
                _logger.Info("Logout completed successfully");
            }
            catch (Exception ex)
            {
                _logger.Error("Logout failed", ex);
                Session.HandleError(ex, "Logout failed");
                throw;
            }
        }

        public async Task<ServerTimeModel> GetServerTimeAsync(CancellationToken cancellationToken = default)
        {
            // Refused before any request is sent if the session is not authenticated.
            if (!IsAuthenticated)
            {
                throw new InvalidOperationException("Authentication is required to fetch server time.");
            }

            return await _serverTimeService.GetServerTimeAsync(cancellationToken);
        }

        public Task<IReadOnlyList<AccountInfo>> GetAccessibleAccountsAsync(CancellationToken cancellationToken = default)
        {
            return Account.GetAccessibleAccountsAsync(cancellationToken);
        }

        /// <summary>
        /// Requires a client id from an earlier login. Switching to the same account skips the
        /// unsubscribe and subscribe but still reloads data and makes sure polling runs. A poll
        /// that is already running reads Session.AccountId on each tick, so it follows the switch.
        /// </summary>
        public async Task SwitchAccountAsync(AccountId accountId, CancellationToken cancellationToken = default)
        {
            if (!Session.ClientId.HasValue)
                throw new InvalidOperationException("ClientId is not available.");

            // The events socket moves with the local session, the account and trading facades and
            // the loaded data: the previous account is unsubscribed and the new one subscribed.
            var previousAccountId = Session.AccountId;
            Session.SwitchAccount(accountId);
            Account.SetCurrentAccountId(accountId);
            Trading.SetAccountId(accountId);
            if (previousAccountId != accountId)
            {
                // The old subscription is dropped first. A failure there is only logged, while a
                // failure to subscribe the new account throws to the caller.
                await TryUnsubscribeFromWebSocketAsync(previousAccountId, cancellationToken);
                await SubscribeToWebSocketAsync(accountId, cancellationToken);
            }
            // Reloads symbols, parameters, summary, positions and orders for the new account. Load
            // failures are logged, not thrown.
            await LoadInitialDataAsync(Session.ClientId.Value, accountId, cancellationToken);
            StartTradingPolling();
        }

        /// <summary>
        /// Reconnect WebSocket and refresh the access token
        /// </summary>
        public async Task ReconnectAsync(CancellationToken cancellationToken = default)
        {
            // Marks the session as reconnecting, drops the socket, gets a fresh token, reconnects,
            // resubscribes the current account and restarts the hub. Failures are logged, recorded
            // and rethrown, which is how the reconnect loop knows to try again.
            try
            {
                _logger.Info("Reconnecting...");

                // The Reconnecting state makes the StateChanged handler ignore the deliberate
                // disconnect that follows.
                Session.StartReconnecting();

                // Disconnect first
                await DisconnectWebSocketsAsync(cancellationToken);

                // Forces a new token even if the current one has not expired, since the old token
                // may be why the socket dropped. A server that no longer knows the session (it was
                // restarted) refuses the refresh: the session's credentials log in again, and while
                // the server is still down that login fails and the loop tries again.
                if (!await _authService.RefreshTokenAsync(cancellationToken, forceRefresh: true))
                {
                    // With no stored credentials, for example after logout, the refresh failure is
                    // final for this attempt.
                    if (_credentials is not { } credentials)
                        throw new InvalidOperationException("Token refresh failed");

                    var relogin = await _authService.LoginAsync(credentials.Username, credentials.Password, true, cancellationToken);
                    if (string.IsNullOrEmpty(relogin?.Token))
                        throw new InvalidOperationException("Token refresh failed");
                    // The new token is spread to the REST client, the socket and the hub, and
                    // announced through AccessTokenRefreshed, just as an ordinary refresh would
                    // be.
                    await HandleTokenRefreshedAsync(relogin.Token);
                }

                // Read from the auth service in both branches, so the token comes from the same
                // place whether it came from a refresh or a fresh login.
                var currentToken = _authService.GetCurrentAccessToken();
                if (string.IsNullOrEmpty(currentToken))
                {
                    throw new InvalidOperationException("Failed to get access token after refresh");
                }
                _restApiClient.SetAuthToken(currentToken);

                // Reconnect WebSockets with the refreshed token
                var socketsConnected = await ConnectWebSocketsAsync(currentToken, cancellationToken, throwOnFailure: false);

                if (socketsConnected)
                {
                    // Re-subscribe to WebSocket updates
                    var accountId = Account.GetCurrentAccountId();
                    if (accountId.HasValue)
                    {
                        await SubscribeToWebSocketAsync(accountId.Value, cancellationToken);
                    }

                    // The session is marked connected again after resubscribing, so subscribers
                    // see Connected only once the account subscription request has been made.
                    Session.Connected();
                    // The market-data hub takes the new token and opens again if it had closed.
                    await InitializeSignalRAsync(currentToken, cancellationToken);
                    _logger.Info("Reconnected successfully");
                    return;
                }

                // The socket stayed down, so the session falls back to Authenticated and the
                // method returns without an exception.
                Session.SetState(SessionState.Authenticated);
                _logger.Warning("Reconnect completed without WebSocket connectivity");
            }
            catch (Exception ex)
            {
                _logger.Error("Reconnection failed", ex);
                Session.HandleError(ex, "Reconnection failed");
                throw;
            }
        }

        /// <summary>
        /// Blank tokens and calls after dispose are ignored. Under the lock the token goes to the
        /// REST client, the events socket and the hub. Errors there are logged, not thrown. The
        /// public event is raised after the lock is released, so a slow subscriber cannot hold up
        /// the next refresh.
        /// </summary>
        private async Task HandleTokenRefreshedAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken) || _disposed)
                return;

            // The wait has no cancellation, so a refresh waits for any propagation that is already
            // running.
            await _tokenRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                _restApiClient.SetAuthToken(accessToken);
                _eventsWebSocket.SetAuthToken(accessToken);

                // Refresh SignalR token separately so /events.stream and /marketData.hub
                // can each use the compact websocket-safe JWT.
                await Infrastructure.SignalR.MarketDataHubManager.Instance
                    .RefreshAccessTokenAsync(accessToken, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to reconnect sockets after token refresh", ex);
            }
            finally
            {
                _tokenRefreshLock.Release();
            }

            try
            {
                AccessTokenRefreshed?.Invoke(accessToken);
            }
            catch (Exception ex)
            {
                _logger.Warning("AccessTokenRefreshed subscriber threw", ex);
            }
        }

        /// <summary>
        /// Connect the events WebSocket connection
        /// </summary>
        private async Task<bool> ConnectWebSocketsAsync(string authToken, CancellationToken cancellationToken, bool throwOnFailure = true)
        {
            // Moves the session through Connecting to Connected, or back to Authenticated on
            // failure. Both callers pass throwOnFailure false and act on the returned flag
            // instead.
            _logger.Info("Connecting WebSockets...");

            Session.StartConnecting();

            // Set auth token for WebSockets
            _eventsWebSocket.SetAuthToken(authToken);

            // Events socket is the required connection used by the main client UI.
            try
            {
                await _eventsWebSocket.ConnectAsync(cancellationToken);
                Session.Connected();
                _logger.Info("Events WebSocket connected successfully");
                return true;
            }
            catch (Exception ex)
            {
                Session.SetState(SessionState.Authenticated);
                _logger.Warning("Events WebSocket connection failed.", ex);
                if (throwOnFailure)
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Disconnect the events WebSocket connection
        /// </summary>
        private async Task DisconnectWebSocketsAsync(CancellationToken cancellationToken)
        {
            _logger.Info("Disconnecting WebSockets...");

            // The cancellation token is passed through to the socket's disconnect. Exceptions are
            // not caught here, so callers such as LogoutAsync handle them.
            await _eventsWebSocket.DisconnectAsync(cancellationToken);

            _logger.Info("Events WebSocket disconnected");
        }

        /// <summary>
        /// The account subscription is requested over REST with the account id in the body, not
        /// sent over the socket. The string response is only logged.
        /// </summary>
        private async Task SubscribeToWebSocketAsync(AccountId accountId, CancellationToken cancellationToken)
        {
            var request = new WebSocketSubscribeRequest
            {
                AccountId = accountId
            };

            var response = await _restApiClient.PostAsync<WebSocketSubscribeRequest, string>(
                "/api/WebSocket/Subscribe", request, cancellationToken);
            _logger.Info($"WebSocket subscription requested for account {accountId}: {response}");
        }

        private async Task UnsubscribeFromWebSocketAsync(AccountId accountId, CancellationToken cancellationToken)
        {
            // The unsubscribe request is a GET with the account id in the query string, written
            // with AccountId's own string form.
            var endpoint = $"/api/WebSocket/Unsubscribe?accountId={accountId}";
            await _restApiClient.GetAsync<string>(endpoint, cancellationToken);
            _logger.Info($"WebSocket unsubscription requested for account {accountId}");
        }

        /// <summary>
        /// Explicit disconnect path - always send unsubscribe to the current session account.
        /// </summary>
        private async Task TryUnsubscribeFromWebSocketAsync(AccountId? accountId, CancellationToken cancellationToken)
        {
            // A missing or zero account id sends nothing. A failed request is only logged, so
            // logout and account switching carry on.
            if (!accountId.HasValue || accountId.Value.Value == 0)
            {
                return;
            }

            try
            {
                await UnsubscribeFromWebSocketAsync(accountId.Value, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to unsubscribe WebSocket for account {accountId.Value}", ex);
            }
        }

        /// <summary>
        /// Load initial data after login
        /// </summary>
        private async Task LoadInitialDataAsync(ClientId clientId, AccountId accountId,
            CancellationToken cancellationToken)
        {
            // Seven REST loads run at once and Task.WhenAll waits for all of them. If any of them
            // throws, the catch skips both cache updates below, including results that did
            // succeed. Example: a failed positions request leaves SymbolParametersCache untouched
            // for this load.
            _logger.Info("Loading initial data...");

            try
            {
                var symbolsTask = MarketData.GetAllSymbolsAsync(cancellationToken);
                var symbolParametersTask = Account.GetSymbolParametersAsync(cancellationToken);
                var generalParametersTask = Account.GetGeneralParametersAsync(cancellationToken);
                var accountSummaryTask = Account.UpdateAccountSummaryAsync(accountId, cancellationToken);
                var positionsTask = Trading.GetAllPositionsAsync(cancellationToken);
                var pendingOrdersTask = Trading.GetAllPendingOrdersAsync(cancellationToken);
                var sltpOrdersTask = Trading.GetAllSLTPOrdersAsync(cancellationToken);

                await Task.WhenAll(
                    symbolsTask,
                    symbolParametersTask,
                    generalParametersTask,
                    accountSummaryTask,
                    positionsTask,
                    pendingOrdersTask,
                    sltpOrdersTask);

                // The task has already completed, so this await only unwraps its result.
                var symbolParameters = await symbolParametersTask;
                SymbolParametersCache.Instance.ReplaceAll(symbolParameters);

                var generalParameters = await generalParametersTask;
                // A null result leaves the general parameters already in the cache as they are.
                if (generalParameters != null)
                {
                    ParametersCache.Instance.SetGeneralParameters(generalParameters);
                }

                _logger.Info("Initial data loaded successfully");
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to load some initial data", ex);
            }
        }

        private async Task RefreshAllSymbolParametersAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Only SymbolParametersCache is replaced here. Subscribers get the list together
                // with the count that is logged.
                var refreshedList = await Account.RefreshSymbolParametersAsync(cancellationToken);
                SymbolParametersCache.Instance.ReplaceAll(refreshedList);
                Session.EventHandler.OnSymbolParametersChanged(EnEventType.AllClientSymbolsParametersChanged,
                    symbolParametersList: refreshedList);
                _logger.Info($"All symbol parameters refreshed. Count={refreshedList.Count}");
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to refresh all symbol parameters after websocket event.", ex);
                // On failure subscribers still get the change event, but with a null list in place
                // of parameters.
                Session.EventHandler.OnSymbolParametersChanged(EnEventType.AllClientSymbolsParametersChanged,
                    symbolParametersList: null);
            }
        }

        /// <summary>
        /// Initialize SignalR MarketData Hub connection
        /// </summary>
        private async Task<bool> InitializeSignalRAsync(string accessToken, CancellationToken cancellationToken)
        {
            // The hub manager gets the base URL and token on every call, so a reconnect can hand
            // it a new token. Once the hub has started, every symbol that has an open position is
            // marked and subscribed. The method returns false when StartAsync reports failure, and
            // neither caller uses the result.
            try
            {
                _logger.Info("Initializing SignalR MarketData Hub...");

                // Initialize the hub manager with base URL and token
                Infrastructure.SignalR.MarketDataHubManager.Instance.Initialize(_baseUrl, accessToken);

                // Start the connection
                var connectionStarted = await Infrastructure.SignalR.MarketDataHubManager.Instance.StartAsync(cancellationToken);
                if (!connectionStarted)
                {
                    _logger.Warning("SignalR MarketData Hub connection failed.");
                    return false;
                }


                // Auto-subscribe to symbols with open positions
                var openPositions = _positionRepository.GetAll();
                if (openPositions.Any())
                {
                    // Distinct makes several positions on one symbol subscribe it once. Example:
                    // positions on symbols 5, 5 and 9 give [5, 9], and the log reads "2 symbols
                    // from 3 open positions".
                    var symbolIds = openPositions.Select(p => p.SymbolId).Distinct().ToList();
                    _logger.Info($"Found {symbolIds.Count} symbols from {openPositions.Count()} open positions");

                    // Mark these symbols as having open positions
                    Infrastructure.SignalR.MarketDataHubManager.Instance.MarkSymbolsAsOpenPosition(symbolIds);

                    await Infrastructure.SignalR.MarketDataHubManager.Instance.SubscribeToSymbolsAsync(symbolIds, cancellationToken);
                    _logger.Info($"Auto-subscribed to {symbolIds.Count} symbols for open positions");
                }

                _logger.Info("SignalR MarketData Hub initialized and connected");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to initialize SignalR MarketData Hub", ex);
            }
            return true;
        }

        /// <summary>
        /// Stop SignalR MarketData Hub connection
        /// </summary>
        private async Task StopSignalRAsync(CancellationToken cancellationToken)
        {
            // Errors are logged, not thrown, so logout and Dispose go on to disconnect the socket
            // either way.
            try
            {
                _logger.Info("Stopping SignalR MarketData Hub...");
                await Infrastructure.SignalR.MarketDataHubManager.Instance.StopAsync(cancellationToken);
                _logger.Info("SignalR MarketData Hub stopped");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to stop SignalR MarketData Hub", ex);
            }
        }

        /// <summary>
        /// Setup WebSocket event handlers
        /// </summary>
        private void SetupWebSocketHandlers()
        {
            // Setup unified event handler for JSON format
            _eventsWebSocket.MessageReceived += (sender, message) =>
            {
                // The bytes are copied out with ToArray and decoded as UTF-8 before dispatch. A
                // bad message is logged without throwing back into the socket's event. Activity is
                // recorded only after a message has been handled without error.
                try
                {
                    var rawMessage = System.Text.Encoding.UTF8.GetString(message.ToArray());

                    _unifiedEventHandler.HandleMessage(rawMessage);
                    Session.UpdateActivity();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error handling unified event message", ex);
                }
            };

            // Reconnect and resync on connection state changes
            _eventsWebSocket.StateChanged += (_, state) =>
            {
                // State changes during logout, dispose, a reconnect or before authentication must
                // not start reconnects. Without this check, the own disconnect of logout or of
                // ReconnectAsync would start the reconnect loop, which then races for the refresh token.
                if (_disposed || !Session.IsAuthenticated || _isLoggingOut
                    || Session.CurrentState == SessionState.Reconnecting)
                {
                    return;
                }

                // A drop marks the data as stale and starts the reconnect loop. If a loop is
                // already running, StartReconnectLoop does nothing.
                if (state == Core.Enums.EnConnectionState.Disconnected)
                {
                    _pendingDataSync = true;
                    StartReconnectLoop();
                }

                // The first Connected state after a drop clears the flag and resyncs on a
                // background task, so the socket's event is not blocked by the REST loads.
                if (state == Core.Enums.EnConnectionState.Connected && _pendingDataSync)
                {
                    _pendingDataSync = false;
                    _ = Task.Run(() => SyncAfterReconnectAsync(CancellationToken.None));
                }
            };
        }

        private void StartReconnectLoop()
        {
            // The same checks as the state-change handler, repeated because this method can also
            // be reached after those flags have changed.
            if (_isLoggingOut || _disposed)
            {
                return;
            }

            if (!Session.IsAuthenticated)
            {
                return;
            }

            lock (_reconnectLock)
            {
                if (_reconnectTask != null && !_reconnectTask.IsCompleted)
                {
                    return;
                }

                // Only a finished loop's leftover token source can remain here. It is cancelled
                // and disposed before a new one is created, so a single live token belongs to the
                // single live loop.
                _reconnectCts?.Cancel();
                _reconnectCts?.Dispose();
                _reconnectCts = new CancellationTokenSource();
                var token = _reconnectCts.Token;
                _reconnectTask = Task.Run(() => RunReconnectLoopAsync(token));
            }
        }

        private void StopReconnectLoop()
        {
            // Cancels and forgets the loop without waiting for it. The loop also calls this itself
            // after a successful attempt, which cancels a token it no longer uses.
            lock (_reconnectLock)
            {
                _reconnectCts?.Cancel();
                _reconnectCts?.Dispose();
                _reconnectCts = null;
                _reconnectTask = null;
            }
        }

        private async Task RunReconnectLoopAsync(CancellationToken cancellationToken)
        {
            // The conditions are checked again on each pass, so logout, dispose, losing
            // authentication or cancellation ends the retries at the next turn.
            while (!cancellationToken.IsCancellationRequested &&
                   !_disposed &&
                   Session.IsAuthenticated &&
                   !_isLoggingOut)
            {
                // If the socket has come back some other way, the loop ends without forcing a new
                // token.
                if (_eventsWebSocket.State == Core.Enums.EnConnectionState.Connected)
                {
                    StopReconnectLoop();
                    return;
                }

                try
                {
                    // A successful reconnect is followed by a full reload and a polling restart
                    // before the loop ends.
                    await ReconnectAsync(cancellationToken);
                    await SyncAfterReconnectAsync(cancellationToken);
                    StopReconnectLoop();
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warning("Reconnect attempt failed", ex);
                }

                try
                {
                    await Task.Delay(ReconnectInterval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task SyncAfterReconnectAsync(CancellationToken cancellationToken)
        {
            // Both the account and the client id are needed for a reload. Without either, for
            // example before login has finished, nothing happens.
            var accountId = Account.GetCurrentAccountId();
            var clientId = Session.ClientId;
            if (!accountId.HasValue || !clientId.HasValue)
            {
                return;
            }

            await LoadInitialDataAsync(clientId.Value, accountId.Value, cancellationToken);
            StartTradingPolling();
        }

        /// <summary>
        /// Setup event forwarding to client session
        /// </summary>
        private void SetupEventForwarding()
        {
            // Forward market events
            MarketData.TickReceived += (sender, tick) =>
            {
                // Each tick is forwarded first, then used to recompute profit for the positions on
                // its symbol.
                Session.EventHandler.OnTickReceived(tick);
                PublishPositionProfitUpdates(tick);
            };

            // Forward notification events
            Notifications.AlertReceived += (sender, alert) => Session.EventHandler.OnAlertReceived(alert);
            Notifications.MailReceived += (sender, mail) => Session.EventHandler.OnMailReceived(mail);
        }

        private void PublishPositionProfitUpdates(MarketTickQuote tick)
        {
            // Null ticks and symbols with no stored positions publish nothing.
            if (tick == null)
            {
                return;
            }

            var symbolPositions = _positionRepository.GetBySymbolId(tick.SymbolId).ToList();
            if (!symbolPositions.Any())
            {
                return;
            }

            // Bid and ask go to the calculator for every position on the symbol. The values
            // published next are read back from those same position objects afterwards.
            _positionCalculator.UpdateAllPositions(symbolPositions, tick.SymbolId, tick.Bid, tick.Ask);

            // A position without a current price is published with a value of 0, since
            // GetValueOrDefault supplies the default.
            var updates = symbolPositions.Select(position => new PositionProfitValue
            {
                Profit = position.ProfitLoss,
                Value = position.CurrentPrice.GetValueOrDefault(),
                PositionId = position.Id
            }).ToList();

            Session.EventHandler.OnPositionProfitUpdated(new PositionProfitUpdate
            {
                SymbolId = tick.SymbolId,
                Positions = updates
            });
        }

        private void StartTradingPolling()
        {
            // A running loop is left alone, so login, account switching and resyncs can all call
            // this freely.
            if (_tradingPollingTask is { IsCompleted: false })
                return;

            _tradingPollingCts?.Dispose();
            _tradingPollingCts = new CancellationTokenSource();
            // The task is started without Task.Run. It runs on the calling thread only until the
            // first timer wait.
            _tradingPollingTask = RunTradingPollingAsync(_tradingPollingCts.Token);
        }

        private async Task StopTradingPollingAsync()
        {
            // Does nothing when polling was never started or has already been stopped.
            if (_tradingPollingCts == null)
                return;

            _tradingPollingCts.Cancel();
            try
            {
                // Awaiting the task waits out a poll that is still running. The cancellation of
                // the timer wait surfaces as OperationCanceledException, which is swallowed.
                if (_tradingPollingTask != null)
                    await _tradingPollingTask;
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation exceptions when shutting down polling.
            }

            _tradingPollingCts?.Dispose();
            _tradingPollingCts = null;
            _tradingPollingTask = null;
        }

        private async Task RunTradingPollingAsync(CancellationToken cancellationToken)
        {
            // Polls never overlap, because the next wait starts only after the previous poll
            // finishes. If a poll takes longer than the interval, PeriodicTimer returns the next
            // tick at once rather than queuing several.
            using var timer = new PeriodicTimer(TradingPollingInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await PollTradingDataAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Snapshots the repositories for the session's account, then fetches positions, pending
        /// orders, SL/TP orders and the account summary at the same time. Each list whose request
        /// completed is diffed against its snapshot even if another request failed. Example: a
        /// failed pending-order request still lets positions and SL/TP orders update. Without a
        /// selected account, nothing is fetched.
        /// </summary>
        private async Task PollTradingDataAsync(CancellationToken cancellationToken)
        {
            var accountId = Session.AccountId;
            if (!accountId.HasValue)
                return;

            // The snapshots are taken before the requests, so the diff compares server state with
            // what the repositories held when the poll began.
            var previousPositions = BuildMap(_positionRepository.GetByAccountId(accountId.Value), p => p.Id);
            _ = BuildMap(_marketOrderRepository.GetByAccountId(accountId.Value), o => o.Id);
            var previousPendingOrders = BuildMap(_pendingOrderRepository.GetByAccountId(accountId.Value), o => o.Id);
            var previousSltpOrders = BuildMap(_sltpOrderRepository.GetByAccountId(accountId.Value), o => o.Id);

            var positionsTask = _positionService.GetAllPositionsFromApiAsync(accountId.Value, cancellationToken);
            var pendingOrdersTask = _pendingOrderService.GetAllOrdersAsync(accountId.Value, cancellationToken);
            var sltpOrdersTask = _sltpOrderService.GetAllSLTPOrdersAsync(cancellationToken);
            var summaryTask = Account.UpdateAccountSummaryAsync(accountId.Value, cancellationToken);

            try
            {
                // A failure in any request is logged once here. Each task is then checked on its
                // own below.
                await Task.WhenAll(positionsTask, pendingOrdersTask, sltpOrdersTask, summaryTask);
            }
            catch (Exception ex)
            {
                _logger.Warning("Trading polling encountered an error", ex);
            }

            if (positionsTask.IsCompletedSuccessfully)
            {
                var positionsResponse = positionsTask.Result;
                // Results that report failure or carry no data are skipped, which leaves the
                // repository unchanged for that cycle.
                if (positionsResponse.Success && positionsResponse.Data != null)
                    ProcessPositionUpdates(previousPositions, positionsResponse.Data);
            }

            if (pendingOrdersTask.IsCompletedSuccessfully)
            {
                var pendingOrdersResponse = pendingOrdersTask.Result;
                if (pendingOrdersResponse.Success && pendingOrdersResponse.Data != null)
                    ProcessPendingOrderUpdates(previousPendingOrders, pendingOrdersResponse.Data);
            }

            if (sltpOrdersTask.IsCompletedSuccessfully)
            {
                var sltpOrdersResponse = sltpOrdersTask.Result;
                if (sltpOrdersResponse.Success && sltpOrdersResponse.Data != null)
                    ProcessSltpOrderUpdates(previousSltpOrders, sltpOrdersResponse.Data);
            }
        }

        /// <summary>
        /// Keys each item by its ticket id, and a later item with the same id overwrites an earlier
        /// one. Example: two items with id 7 leave one entry, the second. Collections get a
        /// pre-sized dictionary; other sequences grow as they are read.
        /// </summary>
        private static Dictionary<TicketId, T> BuildMap<T>(IEnumerable<T> items, Func<T, TicketId> keySelector)
        {
            if (items is ICollection<T> collection)
            {
                var dict = new Dictionary<TicketId, T>(collection.Count);
                foreach (var item in collection)
                    dict[keySelector(item)] = item;
                return dict;
            }
            else
            {
                var dict = new Dictionary<TicketId, T>();
                foreach (var item in items)
                    dict[keySelector(item)] = item;
                return dict;
            }
        }

        /// <summary>
        /// Upserts each server position that is new or that differs in any compared field, then
        /// removes snapshot positions that the server no longer lists. Duplicate ids in the server
        /// list make ToDictionary throw. The Remove result gates the close events, so a position
        /// already closed by a socket event is not reported twice.
        /// </summary>
        private void ProcessPositionUpdates(IReadOnlyDictionary<TicketId, Position> previousPositions,
            IEnumerable<Position> latestPositions)
        {
            var latestMap = latestPositions.ToDictionary(position => position.Id);

            foreach (var position in latestMap.Values)
            {
                var hasPrevious = previousPositions.TryGetValue(position.Id, out var previous);
                if (!hasPrevious || !PositionEquals(previous, position))
                {
                    _positionRepository.AddOrUpdate(position);
                    Session.EventHandler.OnPositionUpdated(position);
                    Session.EventHandler.OnPositionChanged(
                        hasPrevious ? EnEventType.UpdatePosition : EnEventType.NewPosition,
                        position);
                }
            }

            foreach (var previous in previousPositions.Values)
            {
                if (!latestMap.ContainsKey(previous.Id) && _positionRepository.Remove(previous.Id))
                {
                    Session.EventHandler.OnPositionClosed(previous);
                    Session.EventHandler.OnPositionChanged(EnEventType.ClosePosition, previous);
                }
            }
        }

        private void ProcessMarketOrderUpdates(IReadOnlyDictionary<TicketId, MarketOrder> previousOrders,
            IEnumerable<MarketOrder> latestOrders)
        {
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                if (!hasPrevious || !MarketOrderEquals(previous, order))
                {
                    _marketOrderRepository.AddOrUpdate(order);
                    Session.EventHandler.OnOrderExecuted(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdateMarketOrder : EnEventType.NewMarketOrder,
                        marketOrder: order);
                }
            }

            foreach (var previous in previousOrders.Values)
            {
                if (!latestMap.ContainsKey(previous.Id) && _marketOrderRepository.Remove(previous.Id))
                {
                    Session.EventHandler.OnOrderClosed(previous);
                    Session.EventHandler.OnOrderChanged(EnEventType.DeleteAcceptedMarketOrder, previous);
                }
            }
        }

        /// <summary>
        /// Same diff as for positions: a changed or new order raises OnPendingOrderCreated with
        /// Update or New, and a vanished order that is still stored is removed and reported as
        /// cancelled.
        /// </summary>
        private void ProcessPendingOrderUpdates(IReadOnlyDictionary<TicketId, PendingOrder> previousOrders,
            IEnumerable<PendingOrder> latestOrders)
        {
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                if (!hasPrevious || !PendingOrderEquals(previous, order))
                {
                    _pendingOrderRepository.AddOrUpdate(order);
                    Session.EventHandler.OnPendingOrderCreated(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdatePendingOrder : EnEventType.NewPendingOrder,
                        pendingOrder: order);
                }
            }

            foreach (var previous in previousOrders.Values)
            {
                if (!latestMap.ContainsKey(previous.Id) && _pendingOrderRepository.Remove(previous.Id))
                {
                    Session.EventHandler.OnPendingOrderCancelled(previous);
                    Session.EventHandler.OnOrderChanged(EnEventType.DeletePendingOrder, pendingOrder: previous);
                }
            }
        }

        /// <summary>
        /// Same diff for SL/TP orders. Removal is reported only when the order was still in the
        /// repository at that moment.
        /// </summary>
        private void ProcessSltpOrderUpdates(IReadOnlyDictionary<TicketId, SLTPOrder> previousOrders,
            IEnumerable<SLTPOrder> latestOrders)
        {
            var latestMap = latestOrders.ToDictionary(order => order.Id);

            foreach (var order in latestMap.Values)
            {
                var hasPrevious = previousOrders.TryGetValue(order.Id, out var previous);
                if (!hasPrevious || !SltpOrderEquals(previous, order))
                {
                    _sltpOrderRepository.AddOrUpdate(order);
                    Session.EventHandler.OnSLTPOrderUpdated(order);
                    Session.EventHandler.OnOrderChanged(
                        hasPrevious ? EnEventType.UpdateSLTPOrder : EnEventType.NewSLTPOrder,
                        sltpOrder: order);
                }
            }

            foreach (var previous in previousOrders.Values)
            {
                if (!latestMap.ContainsKey(previous.Id) && _sltpOrderRepository.Remove(previous.Id))
                {
                    Session.EventHandler.OnSLTPOrderDeleted(previous);
                    Session.EventHandler.OnOrderChanged(EnEventType.DeleteSLTPOrder, sltpOrder: previous);
                }
            }
        }

        /// <summary>
        /// Compares field by field with no tolerance. Any difference, down to a recomputed
        /// UsedMargin or the local SymbolDigits, counts as a change and re-raises the update
        /// events.
        /// </summary>
        private static bool PositionEquals(Position left, Position right)
        {
            return left.Id == right.Id
                   && left.AccountId.Equals(right.AccountId)
                   && left.ClientId.Equals(right.ClientId)
                   && left.DateTime == right.DateTime
                   && left.Side == right.Side
                   && left.Amount == right.Amount
                   && left.SymbolId == right.SymbolId
                   && StringEquals(left.SymbolName, right.SymbolName)
                   && left.OpenPrice == right.OpenPrice
                   && left.CurrentPrice == right.CurrentPrice
                   && left.OpenCommissionValue == right.OpenCommissionValue
                   && left.CloseCommissionValue == right.CloseCommissionValue
                   && left.Interest == right.Interest
                   && left.ProfitLoss == right.ProfitLoss
                   && StringEquals(left.Comment, right.Comment)
                   && left.Frozen == right.Frozen
                   && left.Status == right.Status
                   && left.StopLoss == right.StopLoss
                   && left.TakeProfit == right.TakeProfit
                   && left.UsedMargin == right.UsedMargin
                   && left.SymbolDigits == right.SymbolDigits;
        }

        private static bool MarketOrderEquals(MarketOrder left, MarketOrder right)
        {
            return left.AccountId.Equals(right.AccountId)
                   && left.ClientId.Equals(right.ClientId)
                   && left.Id == right.Id
                   && left.OrderAction == right.OrderAction
                   && left.Status == right.Status
                   && left.Side == right.Side
                   && left.Amount == right.Amount
                   && left.SymbolId == right.SymbolId
                   && left.Price == right.Price
                   && StringEquals(left.TransactionInitiatorIP, right.TransactionInitiatorIP)
                   && left.OpenPrice == right.OpenPrice
                   && left.TicketId == right.TicketId
                   && StringEquals(left.DeliveryItems, right.DeliveryItems)
                   && StringEquals(left.Comment, right.Comment)
                   && left.DepartmentId == right.DepartmentId
                   && left.DeliveryType == right.DeliveryType
                   && left.ReferenceSymbolBid == right.ReferenceSymbolBid
                   && left.ReferenceSymbolAsk == right.ReferenceSymbolAsk
                   && left.TransactionInitiatorId == right.TransactionInitiatorId
                   && left.DateTime == right.DateTime
                   && left.DeliveryOpenTicket == right.DeliveryOpenTicket;
        }

        /// <summary>
        /// Covers the fields a pending order adds over a position, such as Price and Type, but no
        /// profit or margin fields.
        /// </summary>
        private static bool PendingOrderEquals(PendingOrder left, PendingOrder right)
        {
            return left.Id == right.Id
                   && left.Side == right.Side
                   && left.Amount == right.Amount
                   && left.SymbolId == right.SymbolId
                   && StringEquals(left.SymbolName, right.SymbolName)
                   && left.Price == right.Price
                   && left.StopLoss == right.StopLoss
                   && left.TakeProfit == right.TakeProfit
                   && left.DateTime == right.DateTime
                   && left.AccountId.Equals(right.AccountId)
                   && left.ClientId.Equals(right.ClientId)
                   && StringEquals(left.Comment, right.Comment)
                   && left.Type == right.Type;
        }

        /// <summary>
        /// Adds PositionId, so moving an SL/TP order to a different position counts as a change.
        /// </summary>
        private static bool SltpOrderEquals(SLTPOrder left, SLTPOrder right)
        {
            return left.Id == right.Id
                   && left.Side == right.Side
                   && left.Amount == right.Amount
                   && left.SymbolId == right.SymbolId
                   && StringEquals(left.SymbolName, right.SymbolName)
                   && left.StopLoss == right.StopLoss
                   && left.TakeProfit == right.TakeProfit
                   && left.DateTime == right.DateTime
                   && left.AccountId.Equals(right.AccountId)
                   && left.ClientId.Equals(right.ClientId)
                   && left.PositionId.Equals(right.PositionId);
        }

        /// <summary>
        /// Exact ordinal comparison: case matters, and two null strings are equal.
        /// </summary>
        private static bool StringEquals(string left, string right)
        {
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Exactly these six price-changed statuses, for new, liquidation and future orders on
        /// either side, trigger the automatic accept in the market order handler.
        /// </summary>
        private static bool IsPriceChangedRequote(EnChatOrderStatus status)
        {
            return status is EnChatOrderStatus.NewBuyPriceChanged
                or EnChatOrderStatus.NewSellPriceChanged
                or EnChatOrderStatus.LiqBuyPriceChanged
                or EnChatOrderStatus.LiqSellPriceChanged
                or EnChatOrderStatus.FutureBuyPriceChanged
                or EnChatOrderStatus.FutureSellPriceChanged;
        }

    }
}
