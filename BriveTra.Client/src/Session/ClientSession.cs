using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Client.Session;

/// <summary>
/// Represents an active client session.
/// </summary>
public class ClientSession
{
    private readonly FileLogger _logger;
    private SessionState _currentState;
    /// <summary>
    /// This flag is separate from the state. It becomes true only in SetAuthenticatedInfo and false
    /// only in Clear, so a session that goes to Failed or Reconnecting after login still reports
    /// IsAuthenticated as true.
    /// </summary>
    private bool _isAuthenticated;
    private readonly object _stateLock = new();

    public ClientSession()
    {
        // The state starts as Disconnected through the field, not the property, so no StateChanged
        // event is raised during construction, before anyone can subscribe.
        _logger = LogManager.Instance.GetLogger("ClientSession");
        _currentState = SessionState.Disconnected;
        EventHandler = new SessionEventHandler();
        _logger.Info("ClientSession created");
    }

    /// <summary>
    /// Gets the current session state.
    /// </summary>
    public SessionState CurrentState
    {
        get
        {
            lock (_stateLock)
            {
                return _currentState;
            }
        }
        private set
        {
            SessionState oldState;

            // Reading the old value and writing the new one under a single lock means two
            // concurrent setters never report the same old state; each sees the value the other
            // left behind.
            lock (_stateLock)
            {
                oldState = _currentState;
                _currentState = value;
            }

            // The event and the log entry are raised outside the lock, so a handler that reads
            // CurrentState or sets it again cannot deadlock. The comparison uses the snapshot
            // taken under the lock, so assigning the current state again raises nothing.
            if (oldState != value)
            {
                _logger.Info($"Session state changed: {oldState} -> {value}");
                EventHandler.OnStateChanged(oldState, value);
            }
        }
    }

    /// <summary>
    /// Gets the session event handler.
    /// </summary>
    public SessionEventHandler EventHandler { get; }

    /// <summary>
    /// Gets the username.
    /// </summary>
    public string? Username { get; private set; }

    /// <summary>
    /// Gets the account ID.
    /// </summary>
    public AccountId? AccountId { get; private set; }

    /// <summary>
    /// Gets the client ID.
    /// </summary>
    public ClientId? ClientId { get; private set; }

    /// <summary>
    /// Gets the login time.
    /// </summary>
    public DateTime? LoginTime { get; private set; }

    /// <summary>
    /// Gets the last activity time.
    /// </summary>
    public DateTime? LastActivityTime { get; private set; }

    /// <summary>
    /// Gets whether the session is connected.
    /// </summary>
    public bool IsConnected => CurrentState == SessionState.Connected ||
                              CurrentState == SessionState.Authenticated;

    /// <summary>
    /// Gets whether the session is authenticated.
    /// </summary>
    public bool IsAuthenticated => _isAuthenticated;

    /// <summary>
    /// Sets the session state.
    /// </summary>
    internal void SetState(SessionState newState)
    {
        CurrentState = newState;
    }

    /// <summary>
    /// Sets the authenticated session information.
    /// </summary>
    internal void SetAuthenticatedInfo(string username, AccountId accountId, 
        ClientId clientId)
    {
        Username = username;
        AccountId = accountId;
        ClientId = clientId;
        LoginTime = DateTime.UtcNow;
        LastActivityTime = DateTime.UtcNow;
        _isAuthenticated = true;
        // The state is set to Authenticated only after the user, account, client and times are
        // filled in. A StateChanged handler can therefore read them, and it runs before the
        // Authenticated event is raised below.
        CurrentState = SessionState.Authenticated;

        EventHandler.OnAuthenticated(username, accountId, clientId);
        _logger.Info($"Session authenticated: User={username}, AccountId={accountId}, " +
                    $"ClientId={clientId}");
    }

    /// <summary>
    /// Switches the session to a different account.
    /// </summary>
    internal void SwitchAccount(AccountId accountId)
    {
        if (!_isAuthenticated)
            throw new InvalidOperationException("Cannot switch account when not authenticated.");

        // AccountId here is the nullable property, so the comparison relies on the authentication
        // check above having made it non-null; Clear is the only shown place that nulls it, and it
        // also clears the flag. Switching to the account already selected returns early, so no
        // activity update, event or log entry happens.
        if (AccountId.Equals(accountId))
            return;

        AccountId = accountId;
        LastActivityTime = DateTime.UtcNow;
        EventHandler.OnAccountChanged(accountId);

        _logger.Info($"Session account changed: AccountId={accountId}");
    }

    /// <summary>
    /// Updates the last activity time.
    /// </summary>
    internal void UpdateActivity()
    {
        // Only the activity time changes here, so no event or log entry is produced.
        // GetIdleDuration measures from this time.
        LastActivityTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the session.
    /// </summary>
    internal void Clear()
    {
        Username = null;
        AccountId = null;
        ClientId = null;
        LoginTime = null;
        LastActivityTime = null;
        _isAuthenticated = false;
        // Clear sets the state last, after the fields are nulled and the flag is reset. A
        // StateChanged handler therefore sees an empty session, not the previous user's data.
        CurrentState = SessionState.Disconnected;

        _logger.Info("Session cleared");
    }

    /// <summary>
    /// Handles a connection error.
    /// </summary>
    internal void HandleError(Exception exception, string? message = null)
    {
        // The caller's message takes priority in the log, and the exception's own message is used
        // only when none is given. The event always receives both values unchanged.
        _logger.Error($"Session error: {message ?? exception.Message}", exception);
        EventHandler.OnConnectionError(exception, message);
        
        // An error moves an active or in-progress session to Failed, but it leaves a session that
        // is already Failed or Disconnected as it is. Repeated errors therefore raise
        // ConnectionError each time but StateChanged at most once, and they never revive a session
        // that has been cleared.
        if (CurrentState != SessionState.Failed && CurrentState != SessionState.Disconnected)
        {
            CurrentState = SessionState.Failed;
        }
    }

    /// <summary>
    /// Begins connection process.
    /// </summary>
    internal void StartConnecting()
    {
        CurrentState = SessionState.Connecting;
    }

    /// <summary>
    /// Completes connection process.
    /// </summary>
    internal void Connected()
    {
        // The state changes before the Connected event is raised, so StateChanged handlers run
        // first and Connected handlers see IsConnected as true.
        CurrentState = SessionState.Connected;
        EventHandler.OnConnected();
    }

    /// <summary>
    /// Begins authentication process.
    /// </summary>
    internal void StartAuthenticating()
    {
        CurrentState = SessionState.Authenticating;
    }

    /// <summary>
    /// Begins disconnection process.
    /// </summary>
    internal void StartDisconnecting()
    {
        CurrentState = SessionState.Disconnecting;
    }

    /// <summary>
    /// Completes disconnection process.
    /// </summary>
    internal void Disconnected()
    {
        // The flag is read before Clear resets it to false, so Disconnected is raised only for a
        // session that had logged in. A connection that failed before login clears its state
        // without raising this event.
        var wasAuthenticated = IsAuthenticated;
        Clear();
        
        if (wasAuthenticated)
        {
            EventHandler.OnDisconnected();
        }
    }

    /// <summary>
    /// Begins reconnection process.
    /// </summary>
    internal void StartReconnecting()
    {
        // A session that is already Disconnected stays there, so a reconnect attempt cannot move a
        // cleared session into Reconnecting. Every other state, including Failed, can go to
        // Reconnecting.
        if (CurrentState != SessionState.Disconnected)
        {
            CurrentState = SessionState.Reconnecting;
        }
    }

    /// <summary>
    /// Gets the session duration.
    /// </summary>
    public TimeSpan? GetSessionDuration()
    {
        if (LoginTime.HasValue)
        {
            // Durations use UtcNow against UTC stamps, so they do not change when local time
            // shifts. The result is null when no login time or activity time is recorded.
            return DateTime.UtcNow - LoginTime.Value;
        }
        return null;
    }

    /// <summary>
    /// Gets the idle duration.
    /// </summary>
    public TimeSpan? GetIdleDuration()
    {
        if (LastActivityTime.HasValue)
        {
            return DateTime.UtcNow - LastActivityTime.Value;
        }
        return null;
    }
}

/// <summary>
/// Handles session-related events and callbacks.
/// </summary>
public class SessionEventHandler
{
    /// <summary>
    /// Occurs when session state changes.
    /// </summary>
    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Occurs when a connection error occurs.
    /// </summary>
    public event EventHandler<ConnectionErrorEventArgs>? ConnectionError;

    /// <summary>
    /// Occurs when successfully connected.
    /// </summary>
    public event EventHandler? Connected;

    /// <summary>
    /// Occurs when disconnected.
    /// </summary>
    public event EventHandler? Disconnected;

    /// <summary>
    /// Occurs when successfully authenticated.
    /// </summary>
    public event EventHandler<AuthenticatedEventArgs>? Authenticated;

    /// <summary>
    /// Occurs when account is changed.
    /// </summary>
    public event EventHandler<AccountChangedEventArgs>? AccountChanged;

    /// <summary>
    /// Occurs when a tick is received.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Market.Ticks.MarketTickQuote>? TickReceived;

    /// <summary>
    /// Occurs when a position is updated.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Positions.Position>? PositionUpdated;

    /// <summary>
    /// Occurs when a position is closed.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Positions.Position>? PositionClosed;

    /// <summary>
    /// Occurs when a position event occurs (Added/Updated/Deleted).
    /// </summary>
    public event EventHandler<PositionChangeEventArgs>? PositionChanged;

    /// <summary>
    /// Occurs when position profit is updated.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Positions.PositionProfitUpdate>? PositionProfitUpdated;

    /// <summary>
    /// Occurs when an order is executed.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.MarketOrder>? OrderExecuted;

    /// <summary>
    /// Occurs when an order is closed.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.MarketOrder>? OrderClosed;

    /// <summary>
    /// Occurs when an order event occurs (Added/Updated/Deleted).
    /// </summary>
    public event EventHandler<OrderChangeEventArgs>? OrderChanged;

    /// <summary>
    /// Occurs when a pending order is created.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.PendingOrder>? PendingOrderCreated;

    /// <summary>
    /// Occurs when a pending order is cancelled.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.PendingOrder>? PendingOrderCancelled;

    /// <summary>
    /// Occurs when an SL/TP order is updated.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.SLTPOrder>? SLTPOrderUpdated;

    /// <summary>
    /// Occurs when an SL/TP order is deleted.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.Orders.SLTPOrder>? SLTPOrderDeleted;

    /// <summary>
    /// Occurs when an alert is received.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Notifications.Alerts.Alert>? AlertReceived;

    /// <summary>
    /// Occurs when a mail is received.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Notifications.Mails.Mail>? MailReceived;

    /// <summary>
    /// Occurs when an account summary is updated.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Account.Balance.AccountSummary>? AccountSummaryUpdated;

    /// <summary>
    /// Occurs when an account transaction is received.
    /// </summary>
    public event EventHandler<BriveTra.Core.Models.Trading.History.AccountHistory>? AccountTransactionReceived;

    /// <summary>
    /// Occurs when a symbol event occurs (Added/Updated/Deleted).
    /// </summary>
    public event EventHandler<SymbolChangeEventArgs>? SymbolChanged;

    /// <summary>
    /// Occurs when symbol parameters event occurs (Added/Updated/Deleted).
    /// </summary>
    public event EventHandler<SymbolParametersChangeEventArgs>? SymbolParametersChanged;

    internal void OnStateChanged(SessionState oldState, SessionState newState)
    {
        // Events are raised on the caller's thread. A handler that throws stops the handlers after
        // it and sends the exception back into the session method that raised the event.
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(oldState, newState));
    }

    internal void OnConnectionError(Exception exception, string? message = null)
    {
        ConnectionError?.Invoke(this, new ConnectionErrorEventArgs(exception, message));
    }

    internal void OnConnected()
    {
        Connected?.Invoke(this, EventArgs.Empty);
    }

    internal void OnDisconnected()
    {
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    internal void OnAuthenticated(string username, AccountId accountId, ClientId clientId)
    {
        Authenticated?.Invoke(this, new AuthenticatedEventArgs(username, accountId, clientId));
    }

    internal void OnAccountChanged(AccountId accountId)
    {
        AccountChanged?.Invoke(this, new AccountChangedEventArgs(accountId));
    }

    internal void OnTickReceived(BriveTra.Core.Models.Market.Ticks.MarketTickQuote tick)
    {
        TickReceived?.Invoke(this, tick);
    }

    internal void OnPositionUpdated(BriveTra.Core.Models.Trading.Positions.Position position)
    {
        PositionUpdated?.Invoke(this, position);
    }

    internal void OnPositionClosed(BriveTra.Core.Models.Trading.Positions.Position position)
    {
        PositionClosed?.Invoke(this, position);
    }

    internal void OnPositionChanged(BriveTra.Core.Enums.EnEventType eventType, BriveTra.Core.Models.Trading.Positions.Position position)
    {
        PositionChanged?.Invoke(this, new PositionChangeEventArgs(eventType, position));
    }

    internal void OnPositionProfitUpdated(BriveTra.Core.Models.Trading.Positions.PositionProfitUpdate update)
    {
        PositionProfitUpdated?.Invoke(this, update);
    }

    internal void OnOrderExecuted(BriveTra.Core.Models.Trading.Orders.MarketOrder order)
    {
        OrderExecuted?.Invoke(this, order);
    }

    internal void OnOrderClosed(BriveTra.Core.Models.Trading.Orders.MarketOrder order)
    {
        OrderClosed?.Invoke(this, order);
    }

    internal void OnOrderChanged(BriveTra.Core.Enums.EnEventType eventType,
        BriveTra.Core.Models.Trading.Orders.MarketOrder? marketOrder = null,
        BriveTra.Core.Models.Trading.Orders.PendingOrder? pendingOrder = null,
        BriveTra.Core.Models.Trading.Orders.SLTPOrder? sltpOrder = null)
    {
        // The order arguments default to null. Callers pass the order of whichever kind changed,
        // and subscribers must check which property is set.
        OrderChanged?.Invoke(this, new OrderChangeEventArgs(eventType, marketOrder, pendingOrder, sltpOrder));
    }

    internal void OnPendingOrderCreated(BriveTra.Core.Models.Trading.Orders.PendingOrder order)
    {
        PendingOrderCreated?.Invoke(this, order);
    }

    internal void OnPendingOrderCancelled(BriveTra.Core.Models.Trading.Orders.PendingOrder order)
    {
        PendingOrderCancelled?.Invoke(this, order);
    }

    internal void OnSLTPOrderUpdated(BriveTra.Core.Models.Trading.Orders.SLTPOrder order)
    {
        SLTPOrderUpdated?.Invoke(this, order);
    }

    internal void OnSLTPOrderDeleted(BriveTra.Core.Models.Trading.Orders.SLTPOrder order)
    {
        SLTPOrderDeleted?.Invoke(this, order);
    }

    internal void OnAlertReceived(BriveTra.Core.Models.Notifications.Alerts.Alert alert)
    {
        AlertReceived?.Invoke(this, alert);
    }

    internal void OnMailReceived(BriveTra.Core.Models.Notifications.Mails.Mail mail)
    {
        MailReceived?.Invoke(this, mail);
    }

    internal void OnAccountSummaryUpdated(BriveTra.Core.Models.Account.Balance.AccountSummary summary)
    {
        AccountSummaryUpdated?.Invoke(this, summary);
    }

    internal void OnAccountTransactionReceived(BriveTra.Core.Models.Trading.History.AccountHistory transaction)
    {
        AccountTransactionReceived?.Invoke(this, transaction);
    }

    internal void OnSymbolChanged(BriveTra.Core.Enums.EnEventType eventType, BriveTra.Core.Models.Market.Symbols.Symbol? symbol = null, BriveTra.Core.Models.ValueObject.SymbolId? symbolId = null)
    {
        // When no id is passed, the id is taken from the symbol. For example, a delete that
        // supplies only symbolId and an add that supplies only the symbol both end up with
        // SymbolId set. It is null only when neither is given.
        SymbolChanged?.Invoke(this, new SymbolChangeEventArgs(eventType, symbol, symbolId ?? symbol?.Id));
    }

    internal void OnSymbolParametersChanged(BriveTra.Core.Enums.EnEventType eventType, BriveTra.Core.Models.Account.Parameters.SymbolParameters? symbolParameters = null, IReadOnlyList<BriveTra.Core.Models.Account.Parameters.SymbolParameters>? symbolParametersList = null)
    {
        // Either a single parameters object or a list may be given. Both are passed on unchanged,
        // and either may be null.
        SymbolParametersChanged?.Invoke(this, new SymbolParametersChangeEventArgs(eventType, symbolParameters, symbolParametersList));
    }
}

/// <summary>
/// Event arguments for session state changes.
/// </summary>
public class SessionStateChangedEventArgs : EventArgs
{
    public SessionStateChangedEventArgs(SessionState oldState, SessionState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public SessionState OldState { get; }
    public SessionState NewState { get; }
}

/// <summary>
/// Event arguments for connection errors.
/// </summary>
public class ConnectionErrorEventArgs : EventArgs
{
    public ConnectionErrorEventArgs(Exception exception, string? message)
    {
        Exception = exception;
        Message = message;
    }

    public Exception Exception { get; }
    public string? Message { get; }
}

/// <summary>
/// Event arguments for authentication events.
/// </summary>
public class AuthenticatedEventArgs : EventArgs
{
    public AuthenticatedEventArgs(string username, AccountId accountId, ClientId clientId)
    {
        Username = username;
        AccountId = accountId;
        ClientId = clientId;
    }

    public string Username { get; }
    public AccountId AccountId { get; }
    public ClientId ClientId { get; }
}

/// <summary>
/// Event arguments for position change events.
/// </summary>
public class PositionChangeEventArgs : EventArgs
{
    public PositionChangeEventArgs(BriveTra.Core.Enums.EnEventType eventType, 
        BriveTra.Core.Models.Trading.Positions.Position position)
    {
        EventType = eventType;
        Position = position;
    }

    public BriveTra.Core.Enums.EnEventType EventType { get; }
    public BriveTra.Core.Models.Trading.Positions.Position Position { get; }
}

/// <summary>
/// Event arguments for order change events.
/// </summary>
public class OrderChangeEventArgs : EventArgs
{
    public OrderChangeEventArgs(BriveTra.Core.Enums.EnEventType eventType, 
        BriveTra.Core.Models.Trading.Orders.MarketOrder? marketOrder, 
        BriveTra.Core.Models.Trading.Orders.PendingOrder? pendingOrder, 
        BriveTra.Core.Models.Trading.Orders.SLTPOrder? sltpOrder)
    {
        EventType = eventType;
        MarketOrder = marketOrder;
        PendingOrder = pendingOrder;
        SLTPOrder = sltpOrder;
    }

    public BriveTra.Core.Enums.EnEventType EventType { get; }
    public BriveTra.Core.Models.Trading.Orders.MarketOrder? MarketOrder { get; }
    public BriveTra.Core.Models.Trading.Orders.PendingOrder? PendingOrder { get; }
    public BriveTra.Core.Models.Trading.Orders.SLTPOrder? SLTPOrder { get; }
}

/// <summary>
/// Event arguments for account change events.
/// </summary>
public class AccountChangedEventArgs : EventArgs
{
    public AccountChangedEventArgs(AccountId accountId)
    {
        AccountId = accountId;
    }

    public AccountId AccountId { get; }
}

/// <summary>
/// Event arguments for symbol change events.
/// </summary>
public class SymbolChangeEventArgs : EventArgs
{
    public SymbolChangeEventArgs(BriveTra.Core.Enums.EnEventType eventType,
        BriveTra.Core.Models.Market.Symbols.Symbol? symbol, SymbolId? symbolId)
    {
        EventType = eventType;
        Symbol = symbol;
        SymbolId = symbolId;
    }

    public BriveTra.Core.Enums.EnEventType EventType { get; }
    public BriveTra.Core.Models.Market.Symbols.Symbol? Symbol { get; }
    public SymbolId? SymbolId { get; }
}

/// <summary>
/// Event arguments for symbol parameters change events.
/// </summary>
public class SymbolParametersChangeEventArgs : EventArgs
{
    public SymbolParametersChangeEventArgs(BriveTra.Core.Enums.EnEventType eventType,
        BriveTra.Core.Models.Account.Parameters.SymbolParameters? symbolParameters,
        IReadOnlyList<BriveTra.Core.Models.Account.Parameters.SymbolParameters>? symbolParametersList)
    {
        EventType = eventType;
        SymbolParameters = symbolParameters;
        SymbolParametersList = symbolParametersList;
    }

    public BriveTra.Core.Enums.EnEventType EventType { get; }
    public BriveTra.Core.Models.Account.Parameters.SymbolParameters? SymbolParameters { get; }
    public IReadOnlyList<BriveTra.Core.Models.Account.Parameters.SymbolParameters>? SymbolParametersList { get; }
}
