namespace BriveTra.Infrastructure.Caching;

using BriveTra.Core.Models.ValueObject;

/// <summary>
/// Central definition of all cache keys and prefixes used in the application.
/// Every cached DTO type must have its key(s) defined here.
/// </summary>
public static class CacheKey
{
    // Collection keys (single key per type)

    /// <summary>
    /// Cache key for Tick collection. Used by GetAllAsync.
    /// </summary>
    public const string Ticks = "ticks";

    /// <summary>
    /// Cache key for Position collection. Used by GetAllAsync.
    /// </summary>
    public const string Positions = "positions";

    /// <summary>
    /// Cache key for MarketOrder collection. Used by GetAllAsync.
    /// </summary>
    public const string MarketOrders = "market_orders";

    /// <summary>
    /// Cache key for PendingOrder collection. Used by GetAllAsync.
    /// </summary>
    public const string PendingOrders = "pending_orders";

    /// <summary>
    /// Cache key for SLTPOrder collection. Used by GetAllAsync.
    /// </summary>
    public const string SLTPOrders = "sltp_orders";

    /// <summary>
    /// Cache key for Symbol collection. Used by GetAllAsync.
    /// </summary>
    public const string Symbols = "symbols";

    /// <summary>
    /// Cache key for SymbolParameters collection. Used by GetAllAsync.
    /// </summary>
    public const string SymbolParameters = "symbol_parameters";

    /// <summary>
    /// Cache key for GeneralParameters collection. Used by GetAllAsync.
    /// </summary>
    public const string GeneralParameters = "general_parameters";

    /// <summary>
    /// Cache key for Alert collection. Used by GetAllAsync.
    /// </summary>
    public const string Alerts = "alerts";

    /// <summary>
    /// Cache key for Mail collection. Used by GetAllAsync.
    /// </summary>
    public const string Mails = "mails";

    /// <summary>
    /// Cache key for News collection. Used by GetAllAsync.
    /// </summary>
    public const string News = "news";

    /// <summary>
    /// Cache key for AccountBalanceDto. Used by GetAccountBalanceAsync.
    /// </summary>
    public const string AccountBalance = "account_balance";

    /// <summary>
    /// Cache key for UserProfile. Used by GetUserProfileAsync.
    /// </summary>
    public const string UserProfile = "user_profile";

    // Prefixes for dictionary-backed caches (key = "<prefix><identifier>")
    private const string TickSymbolPrefix = "ticks:symbol:";
    /// <summary>
    /// The prefixes differ by entity and by key kind, so an identifier and a name with the same
    /// text never produce the same key.
    /// </summary>
    private const string TickSymbolNamePrefix = "ticks:name:";

    private const string PositionIdPrefix = "positions:id:";
    private const string PositionAccountPrefix = "positions:account:";
    private const string PositionSymbolPrefix = "positions:symbol:";

    private const string MarketOrderIdPrefix = "market_orders:id:";
    private const string MarketOrderAccountPrefix = "market_orders:account:";

    private const string PendingOrderIdPrefix = "pending_orders:id:";
    private const string PendingOrderAccountPrefix = "pending_orders:account:";

    private const string SLTPOrderIdPrefix = "sltp_orders:id:";
    private const string SLTPOrderAccountPrefix = "sltp_orders:account:";

    private const string SymbolIdPrefix = "symbols:id:";
    private const string SymbolNamePrefix = "symbols:name:";

    private const string SymbolParametersIdPrefix = "symbol_parameters:id:";

    private const string AlertIdPrefix = "alerts:id:";
    private const string MailIdPrefix = "mails:id:";
    private const string NewsIdPrefix = "news:id:";

    // Dictionary key builders (per-type named methods)

    /// <summary>
    /// Builds a cache key for a ticker by symbol identifier.
    /// </summary>
    /// <param name="symbolId">The symbol identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string TickBySymbol(SymbolId symbolId)
    {
        // The key embeds the string form of the identifier value object, so the value's ToString
        // must stay stable or cached entries will no longer be found.
        return TickSymbolPrefix + symbolId;
    }

    /// <summary>
    /// Builds a cache key for quote by symbol name.
    /// </summary>
    /// <param name="symbolName">The symbol name.</param>
    /// <returns>Cache key string.</returns>
    public static string TickBySymbolName(string symbolName)
    {
        // The name is appended unchanged, so lookups are case- and whitespace-sensitive.
        return TickSymbolNamePrefix + symbolName;
    }

    /// <summary>
    /// Builds a cache key for a position by identifier.
    /// </summary>
    /// <param name="positionId">The position identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string PositionById(TicketId positionId)
    {
        // A key such as "positions:id:" plus the ticket's text is kept apart from the "positions"
        // collection key by its colon suffix.
        return PositionIdPrefix + positionId;
    }

    /// <summary>
    /// Builds a cache key for positions by account identifier.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string PositionsByAccount(AccountId accountId)
    {
        return PositionAccountPrefix + accountId;
    }

    /// <summary>
    /// Builds a cache key for positions by symbol.
    /// </summary>
    /// <param name="symbolId">The symbol identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string PositionsBySymbol(SymbolId symbolId)
    {
        return PositionSymbolPrefix + symbolId;
    }

    /// <summary>
    /// Builds a cache key for market order by order ID.
    /// </summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string MarketOrderById(long orderId)
    {
        // Order IDs are formatted with the current culture's long-to-string conversion; for plain
        // integers that is just the digits, for example "market_orders:id:42".
        return MarketOrderIdPrefix + orderId;
    }

    /// <summary>
    /// Builds a cache key for market orders by account ID.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string MarketOrdersByAccount(AccountId accountId)
    {
        return MarketOrderAccountPrefix + accountId;
    }

    /// <summary>
    /// Builds a cache key for pending order by order ID.
    /// </summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string PendingOrderById(long orderId)
    {
        return PendingOrderIdPrefix + orderId;
    }

    /// <summary>
    /// Builds a cache key for pending orders by account ID.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string PendingOrdersByAccount(AccountId accountId)
    {
        return PendingOrderAccountPrefix + accountId;
    }

    /// <summary>
    /// Builds a cache key for SL/TP order by order ID.
    /// </summary>
    /// <param name="orderId">The order identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string SLTPOrderById(long orderId)
    {
        return SLTPOrderIdPrefix + orderId;
    }

    /// <summary>
    /// Builds a cache key for SL/TP orders by account ID.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string SLTPOrdersByAccount(AccountId accountId)
    {
        return SLTPOrderAccountPrefix + accountId;
    }

    /// <summary>
    /// Builds a cache key for symbol by symbol ID.
    /// </summary>
    /// <param name="symbolId">The symbol identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string SymbolById(SymbolId symbolId)
    {
        return SymbolIdPrefix + symbolId;
    }

    /// <summary>
    /// Builds a cache key for symbol by symbol name.
    /// </summary>
    /// <param name="symbolName">The symbol name.</param>
    /// <returns>Cache key string.</returns>
    public static string SymbolByName(string symbolName)
    {
        // As with tick names, the raw name is used, so different casings give separate entries.
        return SymbolNamePrefix + symbolName;
    }

    /// <summary>
    /// Builds a cache key for symbol parameters by symbol ID.
    /// </summary>
    /// <param name="symbolId">The symbol identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string SymbolParametersById(SymbolId symbolId)
    {
        return SymbolParametersIdPrefix + symbolId;
    }

    // Per-item cache keys
    /// <summary>
    /// Builds a cache key for alert by identifier.
    /// </summary>
    /// <param name="alertId">The alert identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string AlertById(long alertId)
    {
        return AlertIdPrefix + alertId;
    }

    /// <summary>
    /// Builds a cache key for mail by identifier.
    /// </summary>
    /// <param name="mailId">The mail identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string MailById(long mailId)
    {
        return MailIdPrefix + mailId;
    }

    /// <summary>
    /// Builds a cache key for news by identifier.
    /// </summary>
    /// <param name="newsId">The news identifier.</param>
    /// <returns>Cache key string.</returns>
    public static string NewsById(long newsId)
    {
        return NewsIdPrefix + newsId;
    }
}
