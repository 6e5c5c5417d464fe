/*
 * Keeps one process-wide current client and account pair behind a lock, set together by SetContext
 * and cleared together by ClearContext. Readers never get null: when no context is set, each
 * property returns a fresh id built from 0.
 */
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Infrastructure.Session;

public sealed class SessionContextManager
{
    #region Thread-safe Singleton pattern with Lazy<T>
    private static readonly Lazy<SessionContextManager> _instance = new(() => new SessionContextManager());

    public static SessionContextManager Instance => _instance.Value;
    #endregion

    public ClientId ClientId
    {
        get
        {
            lock (_lockObject)
            {
                // Gives ClientId(0) before any SetContext and after ClearContext.
                return _currentClientId ?? new ClientId(0);
            }
        }
    }

    public AccountId AccountId
    {
        get
        {
            lock (_lockObject)
            {
                return _currentAccountId ?? new AccountId(0);
            }
        }
    }

    #region Objects
    private AccountId? _currentAccountId;
    private ClientId? _currentClientId;
    private readonly object _lockObject = new();
    #endregion

    #region Construtors
    private SessionContextManager() { }
    #endregion

    #region Public Methods
    public void SetContext(ClientId clientId, AccountId accountId)
    {
        ClientId? loggedClientId;
        AccountId? loggedAccountId;

        // Both ids are assigned inside one lock, so each property read waits until the pair is
        // fully written; the local copies let logging run after the lock is released.
        lock (_lockObject)
        {
            _currentClientId = clientId;
            _currentAccountId = accountId;
            loggedClientId = _currentClientId;
            loggedAccountId = _currentAccountId;
        }

        LogManager.Instance.Info($"Session context set - ClientId: {loggedClientId}, AccountId: {loggedAccountId}");
    }

    public void ClearContext()
    {
        lock (_lockObject)
        {
            _currentClientId = null;
            _currentAccountId = null;
        }

        LogManager.Instance.Info($"Session context cleared");
    }
    #endregion
}
