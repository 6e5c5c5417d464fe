/*
 * Forwards events from a BriveTraClient's session event handler to the single ManagerEventBus
 * instance's own events, so subscribers keep one subscription while the underlying client changes.
 * Attach adds one set of forwarding delegates to a client's Session.EventHandler, and
 * DetachInternal_Locked removes those same delegate instances; _lock guards _attachedClient,
 * _disposed and _attachedToService. StartAutoTracking wires the bus to BriveTraClientService, so
 * client initialization and login attach the service's current client, and logout or client
 * disposal detach it. Each forwarded event goes through SafeRaise, which calls every subscriber
 * separately and swallows its exceptions. After Dispose, StartAutoTracking and Attach return
 * without subscribing anything.
 */
using System;
using BriveTra.Client.Session;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Account.Authentication;

using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.Account.Balance;

namespace GARVARIA.Infrastructure.Services
{
    /// <summary>
    /// Runtime-level event hub that re-publishes BriveTraClient session events
    /// through simple .NET events, and can optionally track the currently active client
    /// from BriveTraClientService.
    /// </summary>
    public sealed class ManagerEventBus : IDisposable
    {
        // Single lazily created instance
        public static ManagerEventBus Instance => _instance.Value;

        // Global bus handlers (we keep references to unsubscribe on Dispose / Detach)
        private System.EventHandler<SessionStateChangedEventArgs>? _onStateChanged;
        /// <summary>
        /// Like _onStateChanged above, each of these fields is created on the first Attach that
        /// finds a session handler and kept for the life of the bus. That lets the exact delegate
        /// instances added to a session be removed later, which a freshly written lambda in a -=
        /// would not match.
        /// </summary>
        private System.EventHandler<ConnectionErrorEventArgs>? _onConnectionError;
        private System.EventHandler? _onConnected;
        private System.EventHandler? _onDisconnected;
        private System.EventHandler<AuthenticatedEventArgs>? _onAuthenticated;
        private System.EventHandler<AccountChangedEventArgs>? _onAccountChanged;
        private System.EventHandler<MarketTickQuote>? _onTickReceived;
        private System.EventHandler<Position>? _onPositionUpdated;
        private System.EventHandler<Position>? _onPositionClosed;
        private System.EventHandler<PositionChangeEventArgs>? _onPositionChanged;
        private System.EventHandler<PositionProfitUpdate>? _onPositionProfitUpdated;
        private System.EventHandler<MarketOrder>? _onOrderExecuted;
        private System.EventHandler<MarketOrder>? _onOrderClosed;
        private System.EventHandler<OrderChangeEventArgs>? _onOrderChanged;
        private System.EventHandler<PendingOrder>? _onPendingOrderCreated;
        private System.EventHandler<PendingOrder>? _onPendingOrderCancelled;
        private System.EventHandler<SLTPOrder>? _onSltpOrderUpdated;
        private System.EventHandler<SLTPOrder>? _onSltpOrderDeleted;
        private System.EventHandler<Alert>? _onAlertReceived;
        private System.EventHandler<Mail>? _onMailReceived;
        private System.EventHandler<AccountSummary>? _onAccountSummaryUpdated;
        private System.EventHandler<AccountHistory>? _onAccountTransactionReceived;
        private System.EventHandler<SymbolChangeEventArgs>? _onSymbolChanged;
        private System.EventHandler<SymbolParametersChangeEventArgs>? _onSymbolParametersChanged;

        /// <summary>
        /// Set once under _lock by Dispose and never cleared. Attach and StartAutoTracking check it
        /// under the same lock and return early once it is true.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Optional auto-tracking with BriveTraClientService: attach/detach automatically as the
        /// global client instance is created/disposed and on login/logout.
        /// </summary>
        public void StartAutoTracking()
        {
            // The check and the set happen together under _lock, so two concurrent calls cannot
            // both subscribe to the service events. A second call, or any call after Dispose,
            // returns here.
            lock (_lock)
            {
                if (_disposed || _attachedToService)
                    return;
                _attachedToService = true;
            }

            // The service subscriptions below happen after the lock is released; only the
            // _attachedToService flag is protected by it.
            var svc = BriveTraClientService.Instance;

            // Robust wiring: handle client init/dispose + login + logout
            svc.ClientInitialized += OnClientInitialized;
            svc.ClientDisposed += OnClientDisposed;

            // Respect the authentication lifecycle:
            // - Attach to the client after LoginSuccessful (when a manager session is actually registered)
            // - Detach on LogoutSuccessful
            // Also attach immediately if a client already exists at wiring time (e.g. after auto-login).
            svc.LoginSuccessful += OnLoginSuccessful;
            svc.LogoutSuccessful += OnLogoutSuccessful;
            // Attach can be reached for the same client several times, from this line and from
            // ClientInitialized and LoginSuccessful. Its ReferenceEquals check turns the repeats
            // into no-ops once the client has been recorded.
            var existing = svc.Client;
            if (existing is not null) Attach(existing);
        }

        /// <summary>
        /// Reads the client from the service rather than from the sender and skips a null client.
        /// If that client has no session handler yet, Attach records nothing, and the later
        /// LoginSuccessful tries again.
        /// </summary>
        private void OnClientInitialized(object? sender, EventArgs e)
        {
            var c = BriveTraClientService.Instance.Client;
            if (c is not null) Attach(c);
        }

        /// <summary>
        /// The LoginResponse is not inspected; a successful login only triggers another Attach of
        /// the service's current client.
        /// </summary>
        private void OnLoginSuccessful(object? sender, LoginResponse e)
        {
            var c = BriveTraClientService.Instance.Client;
            if (c is not null) Attach(c);
        }

        /// <summary>
        /// Detaching here leaves the service subscriptions in place, so a later login attaches the
        /// bus again.
        /// </summary>
        private void OnLogoutSuccessful(object? sender, EventArgs e)
        {
            Detach();
        }

        /// <summary>
        /// Same as logout: the bus drops its session subscriptions but keeps listening to the
        /// service.
        /// </summary>
        private void OnClientDisposed(object? sender, EventArgs e)
            => Detach();

        // ---------------- Events exposed to your handlers ----------------

        public event System.EventHandler<SessionStateChangedEventArgs>? SessionStateChanged;
        /// <summary>
        /// Like SessionStateChanged above, each public event is raised by its matching forwarding
        /// delegate. The sender passed on is the one from the session handler, not the bus.
        /// </summary>
        public event System.EventHandler<ConnectionErrorEventArgs>? ConnectionError;
        public event System.EventHandler? Connected;
        public event System.EventHandler? Disconnected;

        public event System.EventHandler<AuthenticatedEventArgs>? Authenticated;
        public event System.EventHandler<AccountChangedEventArgs>? AccountChanged;

        public event System.EventHandler<MarketTickQuote>? TickReceived;

        public event System.EventHandler<Position>? PositionUpdated;
        public event System.EventHandler<Position>? PositionClosed;
        public event System.EventHandler<PositionChangeEventArgs>? PositionChanged;
        public event System.EventHandler<PositionProfitUpdate>? PositionProfitUpdated;

        public event System.EventHandler<MarketOrder>? OrderExecuted;
        public event System.EventHandler<MarketOrder>? OrderClosed;
        public event System.EventHandler<OrderChangeEventArgs>? OrderChanged;

        public event System.EventHandler<PendingOrder>? PendingOrderCreated;
        public event System.EventHandler<PendingOrder>? PendingOrderCancelled;

        public event System.EventHandler<SLTPOrder>? SLTPOrderUpdated;
        public event System.EventHandler<SLTPOrder>? SLTPOrderDeleted;

        public event System.EventHandler<Alert>? AlertReceived;
        public event System.EventHandler<Mail>? MailReceived;

        public event System.EventHandler<AccountSummary>? AccountSummaryUpdated;
        public event System.EventHandler<AccountHistory>? AccountTransactionReceived;

        public event System.EventHandler<SymbolChangeEventArgs>? SymbolChanged;
        public event System.EventHandler<SymbolParametersChangeEventArgs>? SymbolParametersChanged;

        // ---------------- Attach / Detach ----------------

        private readonly object _lock = new();

        /// <summary>
        /// True once StartAutoTracking has subscribed to the service, and never reset. Dispose uses
        /// it to decide whether to remove those service subscriptions.
        /// </summary>
        private bool _attachedToService;
        /// <summary>
        /// The client whose session handler currently holds the forwarding delegates, or null when
        /// detached. It is set only when that client had a session handler at Attach time.
        /// </summary>
        private BriveTraClient? _attachedClient;

        /// <summary>
        /// Private so that Instance is the only source of the bus.
        /// </summary>
        private ManagerEventBus() { }

        /// <summary>Current client being tracked, if any.</summary>
        public BriveTraClient? CurrentClient
        {
            get
            {
                // Reads go through _lock so callers see the value last written by Attach or
                // DetachInternal_Locked on another thread.
                lock (_lock)
                    return _attachedClient;
            }
        }

        /// <summary>True if currently attached to a client.</summary>
        public bool IsAttached
        {
            get
            {
                lock (_lock)
                    return _attachedClient is not null;
            }
        }

        /// <summary>
        /// Marks the bus disposed and detaches the current client under _lock. A second call
        /// returns at the _disposed check.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                _disposed = true;
                DetachInternal_Locked();
            }

            // Removing the service handlers happens outside the lock, and any exception from the
            // service is swallowed, so this part of Dispose does not throw.
            if (_attachedToService)
            {
                try
                {
                    var svc = BriveTraClientService.Instance;
                    svc.ClientInitialized -= OnClientInitialized;
                    svc.ClientDisposed -= OnClientDisposed;
                    svc.LoginSuccessful -= OnLoginSuccessful;
                    svc.LogoutSuccessful -= OnLogoutSuccessful;
                }
                catch { }
            }
        }

        /// <summary>
        /// Attach ManagerEventBus to the currently active client.
        /// Intended to be called by whoever manages App lifecycle (once client exists).
        /// </summary>
        public void Attach(BriveTraClient client)
        {
            // The null check runs before the disposed check, so a null client throws even on a
            // disposed bus.
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            SessionEventHandler? newSessionHandler;

            lock (_lock)
            {
                // A disposed bus ignores Attach silently instead of throwing.
                if (_disposed)
                    return;

                if (ReferenceEquals(_attachedClient, client))
                {
                    // Already attached to this client; avoid double-subscribe
                    return;
                }

                // The previous client is always detached before the new session handler is read.
                // If the new client has no handler, the bus ends up attached to nothing.
                DetachInternal_Locked();
                newSessionHandler = client.Session?.EventHandler;
                if (newSessionHandler != null)
                    _attachedClient = client;
            }

            // The client is recorded as attached only when it has a session handler; a later
            // Attach to the same client then subscribes once the session exists.
            if (newSessionHandler == null)
                return;

            // Create strongly-typed handlers once, and keep references
            _onStateChanged ??= (s, e) => SafeRaise(SessionStateChanged, s, e, nameof(SessionStateChanged));
            // Like _onStateChanged above, each delegate is created once and reused for every later
            // client, so DetachInternal_Locked can remove exactly these instances. Each lambda
            // reads the public event field only when it runs, so subscribers added after Attach
            // still receive events.
            _onConnectionError ??= (s, e) => SafeRaise(ConnectionError, s, e, nameof(ConnectionError));
            // Connected and Disconnected use plain EventHandler, so they resolve to the
            // non-generic SafeRaise overload.
            _onConnected ??= (s, e) => SafeRaise(Connected, s, e, nameof(Connected));
            _onDisconnected ??= (s, e) => SafeRaise(Disconnected, s, e, nameof(Disconnected));
            _onAuthenticated ??= (s, e) => SafeRaise(Authenticated, s, e, nameof(Authenticated));
            _onAccountChanged ??= (s, e) => SafeRaise(AccountChanged, s, e, nameof(AccountChanged));
            _onTickReceived ??= (s, e) => SafeRaise(TickReceived, s, e, nameof(TickReceived));

            _onPositionUpdated ??= (s, e) => SafeRaise(PositionUpdated, s, e, nameof(PositionUpdated));
            _onPositionClosed ??= (s, e) => SafeRaise(PositionClosed, s, e, nameof(PositionClosed));
            _onPositionChanged ??= (s, e) => SafeRaise(PositionChanged, s, e, nameof(PositionChanged));
            _onPositionProfitUpdated ??= (s, e) => SafeRaise(PositionProfitUpdated, s, e, nameof(PositionProfitUpdated));

            _onOrderExecuted ??= (s, e) => SafeRaise(OrderExecuted, s, e, nameof(OrderExecuted));
            _onOrderClosed ??= (s, e) => SafeRaise(OrderClosed, s, e, nameof(OrderClosed));
            _onOrderChanged ??= (s, e) => SafeRaise(OrderChanged, s, e, nameof(OrderChanged));

            _onPendingOrderCreated ??= (s, e) => SafeRaise(PendingOrderCreated, s, e, nameof(PendingOrderCreated));
            _onPendingOrderCancelled ??= (s, e) => SafeRaise(PendingOrderCancelled, s, e, nameof(PendingOrderCancelled));

            _onSltpOrderUpdated ??= (s, e) => SafeRaise(SLTPOrderUpdated, s, e, nameof(SLTPOrderUpdated));
            _onSltpOrderDeleted ??= (s, e) => SafeRaise(SLTPOrderDeleted, s, e, nameof(SLTPOrderDeleted));

            _onAlertReceived ??= (s, e) => SafeRaise(AlertReceived, s, e, nameof(AlertReceived));
            _onMailReceived ??= (s, e) => SafeRaise(MailReceived, s, e, nameof(MailReceived));

            _onAccountSummaryUpdated ??= (s, e) => SafeRaise(AccountSummaryUpdated, s, e, nameof(AccountSummaryUpdated));
            _onAccountTransactionReceived ??= (s, e) => SafeRaise(AccountTransactionReceived, s, e, nameof(AccountTransactionReceived));

            _onSymbolChanged ??= (s, e) => SafeRaise(SymbolChanged, s, e, nameof(SymbolChanged));
            _onSymbolParametersChanged ??= (s, e) => SafeRaise(SymbolParametersChanged, s, e, nameof(SymbolParametersChanged));

            // Subscribe to client handler events
            newSessionHandler.StateChanged += _onStateChanged;
            // These += calls run after _lock is released, on the handler captured inside the lock.
            // Every event subscribed here has a matching removal in DetachInternal_Locked.
            newSessionHandler.ConnectionError += _onConnectionError;
            newSessionHandler.Connected += _onConnected;
            newSessionHandler.Disconnected += _onDisconnected;
            newSessionHandler.Authenticated += _onAuthenticated;
            newSessionHandler.AccountChanged += _onAccountChanged;
            newSessionHandler.TickReceived += _onTickReceived;

            newSessionHandler.PositionUpdated += _onPositionUpdated;
            newSessionHandler.PositionClosed += _onPositionClosed;
            newSessionHandler.PositionChanged += _onPositionChanged;
            newSessionHandler.PositionProfitUpdated += _onPositionProfitUpdated;

            newSessionHandler.OrderExecuted += _onOrderExecuted;
            newSessionHandler.OrderClosed += _onOrderClosed;
            newSessionHandler.OrderChanged += _onOrderChanged;

            newSessionHandler.PendingOrderCreated += _onPendingOrderCreated;
            newSessionHandler.PendingOrderCancelled += _onPendingOrderCancelled;

            newSessionHandler.SLTPOrderUpdated += _onSltpOrderUpdated;
            newSessionHandler.SLTPOrderDeleted += _onSltpOrderDeleted;

            newSessionHandler.AlertReceived += _onAlertReceived;
            newSessionHandler.MailReceived += _onMailReceived;

            newSessionHandler.AccountSummaryUpdated += _onAccountSummaryUpdated;
            newSessionHandler.AccountTransactionReceived += _onAccountTransactionReceived;

            newSessionHandler.SymbolChanged += _onSymbolChanged;
            newSessionHandler.SymbolParametersChanged += _onSymbolParametersChanged;
        }

        /// <summary>
        /// Public Detach: acquires lock and forwards to internal helper.
        /// </summary>
        public void Detach()
        {
            // Public entry point used by logout and client disposal. The lock keeps a detach from
            // interleaving with the state changes in Attach or Dispose.
            lock (_lock)
            {
                DetachInternal_Locked();
            }
        }

        /// <summary>
        /// Assumes the caller already holds _lock.
        /// </summary>
        private void DetachInternal_Locked()
        {
            // The client field is cleared before any unsubscribe step, so even the early returns
            // below leave the bus in the detached state.
            var client = _attachedClient;
            _attachedClient = null;

            if (client is null)
                return;

            // The session handler is read again from the client at this point. If the client's
            // Session or its EventHandler is now null, no -= runs.
            var s = client.Session?.EventHandler;
            if (s is null)
                return;

            // Each removal is guarded so that a forwarding delegate not yet created by Attach is
            // skipped.
            if (_onStateChanged is not null) s.StateChanged -= _onStateChanged;
            if (_onConnectionError is not null) s.ConnectionError -= _onConnectionError;
            if (_onConnected is not null) s.Connected -= _onConnected;
            if (_onDisconnected is not null) s.Disconnected -= _onDisconnected;
            if (_onAuthenticated is not null) s.Authenticated -= _onAuthenticated;
            if (_onAccountChanged is not null) s.AccountChanged -= _onAccountChanged;
            if (_onTickReceived is not null) s.TickReceived -= _onTickReceived;

            if (_onPositionUpdated is not null) s.PositionUpdated -= _onPositionUpdated;
            if (_onPositionClosed is not null) s.PositionClosed -= _onPositionClosed;
            if (_onPositionChanged is not null) s.PositionChanged -= _onPositionChanged;
            if (_onPositionProfitUpdated is not null) s.PositionProfitUpdated -= _onPositionProfitUpdated;

            if (_onOrderExecuted is not null) s.OrderExecuted -= _onOrderExecuted;
            if (_onOrderClosed is not null) s.OrderClosed -= _onOrderClosed;
            if (_onOrderChanged is not null) s.OrderChanged -= _onOrderChanged;

            if (_onPendingOrderCreated is not null) s.PendingOrderCreated -= _onPendingOrderCreated;
            if (_onPendingOrderCancelled is not null) s.PendingOrderCancelled -= _onPendingOrderCancelled;

            if (_onSltpOrderUpdated is not null) s.SLTPOrderUpdated -= _onSltpOrderUpdated;
            if (_onSltpOrderDeleted is not null) s.SLTPOrderDeleted -= _onSltpOrderDeleted;

            if (_onAlertReceived is not null) s.AlertReceived -= _onAlertReceived;
            if (_onMailReceived is not null) s.MailReceived -= _onMailReceived;

            if (_onAccountSummaryUpdated is not null) s.AccountSummaryUpdated -= _onAccountSummaryUpdated;
            if (_onAccountTransactionReceived is not null) s.AccountTransactionReceived -= _onAccountTransactionReceived;

            if (_onSymbolChanged is not null) s.SymbolChanged -= _onSymbolChanged;
            if (_onSymbolParametersChanged is not null) s.SymbolParametersChanged -= _onSymbolParametersChanged;
        }

        // ---------------- Helpers ----------------

        // Typed with TArgs — no cast to EventArgs.
        // C# accepts sender reference conversions to object implicitly.
        private static void SafeRaise<TArgs>(
            System.EventHandler<TArgs>? evt,
            object? sender,
            TArgs args,
            string name)
        {
            // No subscribers on the public event means nothing to forward.
            if (evt is null)
                return;

            // GetInvocationList returns a snapshot of the subscribers, and each one is invoked
            // inside its own try. An exception in one handler is swallowed, the rest still run,
            // and nothing propagates back to the session handler that raised the event. For
            // example, with three subscribers where the second throws, the first and third are
            // still called.
            foreach (System.EventHandler<TArgs> handler in evt.GetInvocationList())
            {
                try
                {
                    handler.Invoke(sender, args);
                }
                catch (Exception)
                {
                }
            }
        }

        // Non-generic overload for the two base handlers that don't carry custom args.
        private static void SafeRaise(
            System.EventHandler? evt,
            object? sender,
            EventArgs args,
            string name)
        {
            // Same per-subscriber isolation as the generic overload, for the two events typed as
            // plain EventHandler.
            if (evt is null)
                return;

            // Each subscriber gets its own try, so one failing Connected or Disconnected handler
            // does not stop the others.
            foreach (System.EventHandler handler in evt.GetInvocationList())
            {
                try
                {
                    handler.Invoke(sender, args);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Static initializer for the Lazy behind Instance. The bus itself is created only on the
        /// first read of Instance.
        /// </summary>
        private static readonly System.Lazy<ManagerEventBus> _instance =
            new System.Lazy<ManagerEventBus>(() => new ManagerEventBus());
    }
}
