// The trading-server stand-in's book: clients, sessions and tokens, accounts, positions, pending
// orders, SL/TP, history, alerts and mails, all in memory. Every change is pushed to the events
// sockets of the sessions that subscribed the account.
using System.Security.Cryptography;
using System.Text;

namespace TradingServer;

public sealed class ClientState
{
    public ulong Id { get; init; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Address { get; set; } = "";
    public string? InvestorPassword { get; set; }
    public string? ResetToken { get; set; }
    public DateTime? LastLoginTime { get; set; }
    public List<AccountState> Accounts { get; } = new();
    public List<MailState> Inbox { get; } = new();
    public string FullName => $"{FirstName} {LastName}".Trim();
}

public sealed class AccountState
{
    public ulong Id { get; init; }
    public required ClientState Client { get; init; }
    public double Balance { get; set; }
    public double Credit { get; set; }
    public bool Demo { get; init; }
    public int TradingType { get; init; } = 1;
    public DateTime Created { get; init; }
    public List<PositionState> Positions { get; } = new();
    public List<PendingState> Pending { get; } = new();
    public List<HistoryRecord> History { get; } = new();
    public List<AlertState> Alerts { get; } = new();
}

public sealed class PositionState
{
    public ulong Id { get; init; }
    public required AccountState Account { get; init; }
    public required SymbolState Symbol { get; init; }
    public int Side { get; init; }
    public double Amount { get; set; }
    public double OpenPrice { get; init; }
    public DateTime Time { get; init; }
    public double OpenCommission { get; set; }
    public double Margin { get; set; }
    public string Comment { get; init; } = "";
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public DateTime? SltpTime { get; set; }
    public bool HasSltp => StopLoss.HasValue || TakeProfit.HasValue;
}

public sealed class PendingState
{
    public ulong Id { get; init; }
    public required AccountState Account { get; init; }
    public required SymbolState Symbol { get; init; }
    /// <summary>1 BuyLimit, -1 SellLimit, 2 BuyStop, -2 SellStop.</summary>
    public int Type { get; init; }
    public int Side => Type > 0 ? 1 : -1;
    public double Price { get; set; }
    public double Amount { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public string Comment { get; set; } = "";
    public DateTime Time { get; init; }
}

public sealed class AlertState
{
    public ulong Id { get; init; }
    public required AccountState Account { get; init; }
    public ulong? SymbolId { get; set; }
    /// <summary>1..12: Bid/Ask, Balance, Equity, MarginLevel, ProfitLoss, each Greater then Less.</summary>
    public int Condition { get; set; }
    public int Type { get; set; }
    public double Value { get; set; }
    public bool Enabled { get; set; }
    public DateTime? HitTime { get; set; }
    public double? HitPrice { get; set; }
}

public sealed class MailState
{
    public ulong Id { get; init; }
    public string? SenderUsername { get; init; }
    public string SenderName { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Content { get; init; } = "";
    public DateTime Time { get; init; }
    public bool Unread { get; set; } = true;
    /// <summary>1 Dealer, 2 Client, 3 System.</summary>
    public int SenderType { get; init; }
}

/// <summary>A deal or balance operation. Type is the core EnHistoryType value (0 New, 1 Deposit, 6-9 pending, 10 Close, 11 SLTP).</summary>
public sealed class HistoryRecord
{
    public ulong AccountId { get; init; }
    public ulong Ticket { get; init; }
    public int Type { get; init; }
    public DateTime DateTime { get; init; }
    public ulong? SymbolId { get; init; }
    public string? SymbolName { get; init; }
    public double Amount { get; init; }
    public int? Side { get; init; }
    public DateTime? OpenTime { get; init; }
    public double? ReferenceSymbolBidPrice { get; init; }
    public double? ReferenceSymbolAskPrice { get; init; }
    public double? OpenPrice { get; init; }
    public double? ClosePrice { get; init; }
    public double? TakeProfit { get; init; }
    public double? StopLoss { get; init; }
    public double? Commission { get; init; }
    public double? ProfitLoss { get; init; }
    public string? Comment { get; init; }
    public string? Status { get; init; }
    public ulong? OpenTicket { get; init; }
    public ulong? CloseTicket { get; init; }
    public double? OpenPositionAmount { get; init; }
    public DateTime? OpenPositionTime { get; init; }
    public double? PositionOpenCommission { get; init; }

    public object ToJson() => new
    {
        accountId = AccountId, ticket = Ticket, type = Type, dateTime = DateTime, symbolId = SymbolId, symbolName = SymbolName,
        amount = Amount, side = Side, openTime = OpenTime,
        referenceSymbolPrice = ReferenceSymbolBidPrice, referenceSymbolBidPrice = ReferenceSymbolBidPrice, referenceSymbolAskPrice = ReferenceSymbolAskPrice,
        openPrice = OpenPrice, closePrice = ClosePrice, takeProfit = TakeProfit, stopLoss = StopLoss, commission = Commission,
        interest = 0.0, intereset = 0.0, profitLoss = ProfitLoss, comment = Comment, status = Status,
        openTicket = OpenTicket, closeTicket = CloseTicket, deliveryProvider = (string?)null,
        openPositionAmount = OpenPositionAmount, openPositionTime = OpenPositionTime, positionOpenCommission = PositionOpenCommission
    };
}

public sealed class Session
{
    public long Id { get; init; }
    public required ClientState Client { get; init; }
    public bool Active { get; set; } = true;
    public DateTime LoginTime { get; init; }
    public string Ip { get; init; } = "";
    public string Type { get; init; } = "Desktop";
    public string ChildName { get; init; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime RefreshExpires { get; set; }
    public List<string> Tokens { get; } = new();
    public HashSet<ulong> Subscribed { get; } = new();
    public ulong CurrentAccount { get; set; }
}

public sealed class Broker
{
    private readonly Lock _gate = new();
    private readonly ServerSettings _settings;
    private readonly Market _market;
    private readonly EventStreams _events;
    private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
    private readonly List<ClientState> _clients = new();
    private readonly List<Session> _sessions = new();
    private readonly Dictionary<string, (Session Session, DateTime Expires)> _tokens = new();
    private readonly Dictionary<string, Session> _refreshTokens = new();
    private readonly Dictionary<ulong, List<MailState>> _departmentMail = new();
    private ulong _nextTicket = 100000;
    private ulong _nextMail = 1;
    private ulong _nextAlert = 1;
    private long _nextSession = 1;

    public Broker(ServerSettings settings, Market market, EventStreams events)
    {
        _settings = settings;
        _market = market;
        _events = events;
        DateTime now = DateTime.UtcNow;
        foreach (ClientSettings c in settings.Clients)
        {
            var client = new ClientState
            {
                Id = c.Id, UserName = c.UserName, Password = c.Password, FirstName = c.FirstName, LastName = c.LastName,
                Email = c.Email, Phone = c.Phone, Country = c.Country, City = c.City, Address = c.Address
            };
            foreach (AccountSettings a in c.Accounts)
            {
                AccountState account = NewAccount(client, a.Id, a.Balance, a.Demo, a.TradingType, now.AddDays(-30));
                account.Credit = a.Credit;
            }
            _clients.Add(client);
        }
        foreach (MailSettings m in settings.Mails)
        {
            ClientState? to = FindClient(m.To);
            to?.Inbox.Add(new MailState
            {
                Id = _nextMail++, SenderName = m.SenderName, Subject = m.Subject, Content = m.Content, Time = now.AddHours(-1), SenderType = 1
            });
        }
        foreach (DepartmentSettings d in settings.Departments) _departmentMail[d.Id] = new List<MailState>();
    }

    // ---------------------------------------------------------------- sessions and tokens

    public sealed record LoginResult(Session Session, string Token, string RefreshToken, string UserName);

    /// <summary>Logs in by user name, or by the number of one of the client's accounts (then that account is the user name the client sees).</summary>
    public LoginResult Login(string? userName, string? password, string ip, string userAgent)
    {
        lock (_gate)
        {
            ClientState? client = FindClient(userName);
            if (client == null || string.IsNullOrEmpty(password) || client.Password != password)
            {
                throw new ApiError(401, "INVALID_CREDENTIALS", "Invalid user name or password.");
            }
            bool byAccount = !string.Equals(client.UserName, userName!.Trim(), StringComparison.OrdinalIgnoreCase);
            var session = new Session
            {
                Id = _nextSession++, Client = client, LoginTime = DateTime.UtcNow, Ip = ip,
                Type = SessionTypeOf(userAgent), ChildName = string.IsNullOrWhiteSpace(userAgent) ? "BriveTra client" : userAgent,
                CurrentAccount = byAccount ? ulong.Parse(userName!.Trim()) : client.Accounts.FirstOrDefault()?.Id ?? 0
            };
            _sessions.Add(session);
            string token = IssueTokens(session);
            return new LoginResult(session, token, session.RefreshToken, byAccount ? userName!.Trim() : client.UserName);
        }
    }

    public DateTime? TakeLastLogin(ClientState client)
    {
        lock (_gate)
        {
            DateTime? last = client.LastLoginTime;
            client.LastLoginTime = DateTime.UtcNow;
            return last;
        }
    }

    public Session Authenticate(string? token)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out var entry))
            {
                throw new ApiError(401, "INVALID_TOKEN", "The access token is missing or not valid.");
            }
            if (!entry.Session.Active)
            {
                throw new ApiError(401, "SESSION_ENDED", "The session has ended.");
            }
            if (entry.Expires <= DateTime.UtcNow)
            {
                throw new ApiError(401, "TOKEN_EXPIRED", "The access token has expired.");
            }
            return entry.Session;
        }
    }

    public (string Token, string RefreshToken) Refresh(string? refreshToken)
    {
        lock (_gate)
        {
            if (string.IsNullOrEmpty(refreshToken) || !_refreshTokens.TryGetValue(refreshToken, out Session? session) || !session.Active)
            {
                throw new ApiError(401, "INVALID_REFRESH_TOKEN", "The refresh token is not valid.");
            }
            if (session.RefreshExpires <= DateTime.UtcNow)
            {
                throw new ApiError(401, "REFRESH_TOKEN_EXPIRED", "The refresh token has expired.");
            }
            _refreshTokens.Remove(refreshToken);
            string token = IssueTokens(session);
            return (token, session.RefreshToken);
        }
    }

    public void Logout(Session session)
    {
        lock (_gate)
        {
            EndSession(session);
        }
    }

    public List<Session> Sessions(Session session, int page, int limit)
    {
        lock (_gate)
        {
            page = Math.Max(page, 1);
            limit = Math.Clamp(limit <= 0 ? 50 : limit, 1, 500);
            return _sessions.Where(s => s.Client == session.Client).OrderByDescending(s => s.LoginTime)
                .Skip((page - 1) * limit).Take(limit).ToList();
        }
    }

    public string Disconnect(Session session, string? sessionId)
    {
        lock (_gate)
        {
            Session? target = long.TryParse(sessionId, out long id) ? _sessions.FirstOrDefault(s => s.Id == id) : null;
            if (target == null || target.Client != session.Client)
            {
                throw new ApiError(404, "SESSION_NOT_FOUND", $"Session {sessionId} was not found.");
            }
            if (!target.Active)
            {
                return $"Session {target.Id} was already disconnected.";
            }
            EndSession(target);
            return $"Session {target.Id} disconnected.";
        }
    }

    public void Subscribe(Session session, ulong accountId, bool on)
    {
        lock (_gate)
        {
            AccountState account = Account(session, accountId);
            if (on)
            {
                session.Subscribed.Add(account.Id);
                session.CurrentAccount = account.Id;
            }
            else
            {
                session.Subscribed.Remove(account.Id);
            }
        }
    }

    private string IssueTokens(Session session)
    {
        DateTime expires = DateTime.UtcNow.AddMinutes(_settings.TokenMinutes);
        string header = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string payload = B64(Encoding.UTF8.GetBytes(
            $"{{\"sub\":\"{session.Client.Id}\",\"sid\":\"{session.Id}\",\"exp\":{new DateTimeOffset(expires).ToUnixTimeSeconds()},\"jti\":\"{B64(RandomNumberGenerator.GetBytes(9))}\"}}"));
        string signature = B64(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        string token = header + "." + payload + "." + signature;
        _tokens[token] = (session, expires);
        session.Tokens.Add(token);
        session.RefreshToken = B64(RandomNumberGenerator.GetBytes(32));
        session.RefreshExpires = DateTime.UtcNow.AddDays(_settings.RefreshTokenDays);
        _refreshTokens[session.RefreshToken] = session;
        return token;
    }

    private void EndSession(Session session)
    {
        if (!session.Active) return;
        session.Active = false;
        foreach (string t in session.Tokens) _tokens.Remove(t);
        session.Tokens.Clear();
        _refreshTokens.Remove(session.RefreshToken);
        _events.EndSession(session);
    }

    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string SessionTypeOf(string userAgent)
    {
        string ua = userAgent.ToLowerInvariant();
        return ua.Contains("windows") ? "Windows" : ua.Contains("mac") ? "macOS" : ua.Contains("linux") ? "Linux" : "Desktop";
    }

    private ClientState? FindClient(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        return _clients.FirstOrDefault(c => string.Equals(c.UserName, name, StringComparison.OrdinalIgnoreCase))
               ?? (ulong.TryParse(name, out ulong accountId) ? _clients.FirstOrDefault(c => c.Accounts.Any(a => a.Id == accountId)) : null);
    }

    // ---------------------------------------------------------------- clients and accounts

    public (bool Success, string Message) ChangePassword(Session session, ulong clientId, string? oldPassword, string? newPassword, string? confirm)
    {
        lock (_gate)
        {
            ClientState client = Client(session, clientId);
            if (client.Password != oldPassword)
                throw new ApiError(400, "INVALID_PASSWORD", "The current password is wrong.");
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 6)
                throw new ApiError(400, "PASSWORD_TOO_SHORT", "The new password must have at least 6 characters.");
            if (newPassword != confirm)
                throw new ApiError(400, "PASSWORD_MISMATCH", "The new password and its confirmation differ.");
            client.Password = newPassword;
            return (true, "Password changed.");
        }
    }

    public string ResetPassword(string? userName, string? email)
    {
        lock (_gate)
        {
            ClientState? client = FindClient(userName);
            if (client == null || !string.Equals(client.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new ApiError(404, "USER_NOT_FOUND", "No client has this user name and e-mail.");
            client.ResetToken = B64(RandomNumberGenerator.GetBytes(24));
            return client.ResetToken;
        }
    }

    /// <summary>A new client with one demo account; its user name is the account number.</summary>
    public (ClientState Client, AccountState Account) CreateDemo(string? name, string? country, string? address, double deposit, string? email, string? phone)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ApiError(400, "NAME_REQUIRED", "A name is required.");
        if (string.IsNullOrWhiteSpace(email)) throw new ApiError(400, "EMAIL_REQUIRED", "An e-mail address is required.");
        lock (_gate)
        {
            ulong clientId = _clients.Max(c => c.Id) + 1;
            ulong accountId = _clients.SelectMany(c => c.Accounts).Max(a => a.Id) + 1;
            string[] parts = name.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var client = new ClientState
            {
                Id = clientId, UserName = accountId.ToString(), Password = NewPassword(), InvestorPassword = NewPassword(),
                FirstName = parts[0], LastName = parts.Length > 1 ? parts[1] : "", Email = email.Trim(), Phone = phone ?? "",
                Country = country ?? "", Address = address ?? ""
            };
            AccountState account = NewAccount(client, accountId, deposit > 0 ? deposit : _settings.DemoDeposit, true, 1, DateTime.UtcNow);
            _clients.Add(client);
            return (client, account);
        }
    }

    private static string NewPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        return "D" + new string(RandomNumberGenerator.GetItems<char>(chars, 9)) + "#";
    }

    private AccountState NewAccount(ClientState client, ulong id, double balance, bool demo, int tradingType, DateTime created)
    {
        var account = new AccountState { Id = id, Client = client, Balance = Math.Round(balance, 2), Demo = demo, TradingType = tradingType, Created = created };
        account.History.Add(new HistoryRecord
        {
            AccountId = id, Ticket = _nextTicket++, Type = 1, DateTime = created, Amount = account.Balance,
            ProfitLoss = account.Balance, Comment = demo ? "Demo deposit" : "Deposit"
        });
        client.Accounts.Add(account);
        return account;
    }

    /// <summary>The session's client; another client's id is refused.</summary>
    public ClientState Client(Session session, ulong clientId)
    {
        if (clientId != 0 && clientId != session.Client.Id)
            throw new ApiError(403, "FORBIDDEN", $"Client {clientId} is not yours.");
        return session.Client;
    }

    /// <summary>An account of the session's client; 0 means the session's current account.</summary>
    public AccountState Account(Session session, ulong accountId)
    {
        if (accountId == 0) accountId = session.CurrentAccount;
        AccountState? account = _clients.SelectMany(c => c.Accounts).FirstOrDefault(a => a.Id == accountId);
        if (account == null) throw new ApiError(404, "ACCOUNT_NOT_FOUND", $"Account {accountId} was not found.");
        if (account.Client != session.Client) throw new ApiError(403, "FORBIDDEN", $"Account {accountId} is not yours.");
        return account;
    }

    public T Read<T>(Func<T> read)
    {
        lock (_gate)
        {
            return read();
        }
    }

    public object AccountJson(AccountState a) => new
    {
        id = a.Id, clientId = a.Client.Id, creationDate = a.Created, locked = false, donotLiquidate = false,
        demoAccount = a.Demo, accountType = 1, tradingType = a.TradingType
    };

    public object ClientJson(ClientState c) => new
    {
        id = c.Id, parentId = 0, readOnly = false, forceChangePassword = false, firstName = c.FirstName, secondName = "",
        thirdName = "", lastName = c.LastName, fullName = c.FullName, userName = c.UserName, phone = c.Phone, fax = "",
        mobile = c.Phone, pob = "", country = c.Country, city = c.City, email = c.Email, address = c.Address
    };

    public object SummaryJson(AccountState a)
    {
        var s = Summary(a);
        return new
        {
            accountId = a.Id, balance = s.Balance, floatingProfitLoss = s.Floating, equity = s.Equity, usedMargin = s.Used,
            freeMargin = s.Free, marginLevel = s.Level, credit = a.Credit
        };
    }

    public object DetailsJson(AccountState a)
    {
        var s = Summary(a);
        return new
        {
            clientId = a.Client.Id, fullName = a.Client.FullName, accountId = a.Id, tradingType = a.TradingType, balance = s.Balance,
            floatingProfitLoss = s.Floating, equity = s.Equity, usedMargin = s.Used, freeMargin = s.Free, marginLevel = s.Level, credit = a.Credit
        };
    }

    public List<object> History(AccountState a, DateTime from, DateTime to) =>
        a.History.Where(h => h.DateTime >= from && h.DateTime <= to).OrderBy(h => h.DateTime).Select(h => h.ToJson()).ToList();

    private (double Balance, double Floating, double Used, double Equity, double Free, double Level) Summary(AccountState a)
    {
        double floating = Math.Round(a.Positions.Sum(Profit), 2);
        double used = Math.Round(a.Positions.Sum(p => p.Margin), 2);
        double equity = Math.Round(a.Balance + a.Credit + floating, 2);
        return (a.Balance, floating, used, equity, Math.Round(equity - used, 2), used > 0 ? Math.Round(equity / used * 100, 2) : 0);
    }

    // ---------------------------------------------------------------- prices, profit, margin

    private double Exit(PositionState p) => p.Side > 0 ? p.Symbol.Bid : p.Symbol.Ask;

    /// <summary>Rate that turns an amount in the symbol's quote currency into the account currency.</summary>
    private double Rate(SymbolState s, int side, bool forMargin)
    {
        SymbolState? reference = s.Cfg.ReferenceSymbolId == 0 ? null : _market.Find(s.Cfg.ReferenceSymbolId);
        if (reference == null) return 1;
        double price = forMargin == side > 0 ? reference.Ask : reference.Bid;
        return s.Cfg.ReferenceCalculation < 0 ? 1 / price : price;
    }

    private double Profit(PositionState p) =>
        Math.Round(p.Side * (Exit(p) - p.OpenPrice) * p.Amount * p.Symbol.Cfg.ContractSize * Rate(p.Symbol, p.Side, false), 2) + 0.0;

    private double Commission(SymbolState s, double amount, double price, int side) => Math.Round(s.Cfg.CommissionType switch
    {
        1 => amount * s.Cfg.ContractSize * price * s.Cfg.CommissionValue / 100 * Rate(s, side, true),
        2 => amount * s.Cfg.CommissionValue,
        3 => s.Cfg.CommissionValue,
        _ => 0
    }, 2);

    private double Margin(SymbolState s, double amount, double price, int side) => Math.Round(
        (s.Cfg.InitialMarginType == 1 ? s.Cfg.InitialMargin / 100 * price * s.Cfg.ContractSize * amount : s.Cfg.InitialMargin * amount)
        * Rate(s, side, true), 2);

    public object PositionJson(PositionState p) => new
    {
        id = p.Id, accountId = p.Account.Id, clientId = p.Account.Client.Id, dateTime = p.Time, side = p.Side, amount = p.Amount,
        symbolId = p.Symbol.Id, symbolName = p.Symbol.Name, openPrice = p.OpenPrice, currentPrice = Exit(p),
        openCommissionValue = p.OpenCommission, closeCommissionValue = Commission(p.Symbol, p.Amount, Exit(p), p.Side),
        interest = 0.0, profitLoss = Profit(p), comment = p.Comment, frozen = false, stopLoss = p.StopLoss, takeProfit = p.TakeProfit,
        usedMargin = p.Margin, symbolDigits = p.Symbol.Cfg.Digits, status = 1
    };

    public object SltpJson(PositionState p) => new
    {
        id = p.Id, positionId = p.Id, side = p.Side, amount = p.Amount, symbolId = p.Symbol.Id, symbolName = p.Symbol.Name,
        stopLoss = p.StopLoss, takeProfit = p.TakeProfit, dateTime = p.SltpTime ?? p.Time, accountId = p.Account.Id, clientId = p.Account.Client.Id
    };

    public object PendingJson(PendingState o) => new
    {
        id = o.Id, side = o.Side, amount = o.Amount, symbolId = o.Symbol.Id, symbolName = o.Symbol.Name, price = o.Price,
        stopLoss = o.StopLoss, takeProfit = o.TakeProfit, dateTime = o.Time, accountId = o.Account.Id, clientId = o.Account.Client.Id,
        comment = o.Comment, type = o.Type
    };

    // ---------------------------------------------------------------- market orders and positions

    private SymbolState Symbol(ulong symbolId) =>
        _market.Find(symbolId) ?? throw new ApiError(404, "SYMBOL_NOT_FOUND", $"Symbol {symbolId} was not found.");

    private static void CheckVolume(SymbolState s, double amount)
    {
        if (!(amount > 0))
            throw new ApiError(400, "VOLUME_INVALID", "The volume must be greater than zero.");
        if (amount < s.Cfg.MinVolume - 1e-9 || amount > s.Cfg.MaxVolume + 1e-9)
            throw new ApiError(400, "VOLUME_OUT_OF_RANGE", $"The volume must be between {s.Cfg.MinVolume} and {s.Cfg.MaxVolume}.");
        double steps = amount / s.Cfg.VolumeStep;
        if (Math.Abs(steps - Math.Round(steps)) > 1e-6)
            throw new ApiError(400, "VOLUME_STEP", $"The volume must be a multiple of {s.Cfg.VolumeStep}.");
    }

    private static void CheckOpen(SymbolState s, int side)
    {
        if (s.Closed)
            throw new ApiError(400, "MARKET_CLOSED", $"{s.Name} is closed for trading.");
        if (side != 1 && side != -1)
            throw new ApiError(400, "INVALID_SIDE", "The side must be 1 (buy) or -1 (sell).");
        if (s.Cfg.TradeMode != 0 && side < 0)
            throw new ApiError(400, "SIDE_NOT_ALLOWED", $"{s.Name} can only be bought.");
    }

    public object OpenMarketOrder(Session session, ulong accountId, int side, double amount, ulong symbolId, string? comment)
    {
        lock (_gate)
        {
            AccountState account = Account(session, accountId);
            SymbolState s = Symbol(symbolId);
            CheckVolume(s, amount);
            CheckOpen(s, side);
            PositionState p = Open(account, s, side, amount, comment ?? "", null, null);
            return new
            {
                id = p.Id, accountId = account.Id, clientId = account.Client.Id, side, status = 1, amount, symbolId = s.Id,
                openPrice = p.OpenPrice, positionId = p.Id, comment = p.Comment, dateTime = p.Time,
                referenceSymbolBid = ReferencePrice(s, false), referenceSymbolAsk = ReferencePrice(s, true)
            };
        }
    }

    private double ReferencePrice(SymbolState s, bool ask)
    {
        SymbolState? r = s.Cfg.ReferenceSymbolId == 0 ? null : _market.Find(s.Cfg.ReferenceSymbolId);
        return r == null ? 0 : ask ? r.Ask : r.Bid;
    }

    /// <summary>Fills at the current ask (buy) or bid (sell) after the margin check.</summary>
    private PositionState Open(AccountState account, SymbolState s, int side, double amount, string comment, double? sl, double? tp)
    {
        double price = side > 0 ? s.Ask : s.Bid;
        double margin = Margin(s, amount, price, side);
        double commission = Commission(s, amount, price, side);
        var summary = Summary(account);
        if (summary.Equity <= 0 || margin + commission > summary.Free)
        {
            throw new ApiError(400, "INSUFFICIENT_FREE_MARGIN",
                $"Not enough free margin: {margin + commission:0.00} needed, {summary.Free:0.00} free.");
        }
        var p = new PositionState
        {
            Id = _nextTicket++, Account = account, Symbol = s, Side = side, Amount = amount, OpenPrice = price, Time = DateTime.UtcNow,
            OpenCommission = commission, Margin = margin, Comment = comment, StopLoss = sl, TakeProfit = tp,
            SltpTime = sl.HasValue || tp.HasValue ? DateTime.UtcNow : null
        };
        account.Positions.Add(p);
        account.Balance = Math.Round(account.Balance - commission, 2);
        _events.ToAccount(account.Id, 1, PositionJson(p));
        if (p.HasSltp) _events.ToAccount(account.Id, 4, SltpJson(p));
        Record(account, new HistoryRecord
        {
            AccountId = account.Id, Ticket = p.Id, Type = 0, DateTime = p.Time, SymbolId = s.Id, SymbolName = s.Name, Amount = amount,
            Side = side, OpenTime = p.Time, OpenPrice = price, StopLoss = sl, TakeProfit = tp, Commission = commission,
            ProfitLoss = -commission, Comment = comment, Status = "Open", OpenPositionAmount = amount, OpenPositionTime = p.Time,
            PositionOpenCommission = commission, ReferenceSymbolBidPrice = ReferencePrice(s, false), ReferenceSymbolAskPrice = ReferencePrice(s, true)
        });
        PushSummary(account);
        return p;
    }

    public object ClosePosition(Session session, ulong accountId, ulong positionId, double amount, string? comment)
    {
        lock (_gate)
        {
            PositionState p = Position(session, accountId, positionId);
            if (amount < 0 || amount > p.Amount + 1e-9)
                throw new ApiError(400, "VOLUME_INVALID", $"The volume to close must be between 0 and {p.Amount}.");
            if (amount > 0 && amount < p.Amount - 1e-9)
                CheckVolume(p.Symbol, amount);
            if (p.Symbol.Closed)
                throw new ApiError(400, "MARKET_CLOSED", $"{p.Symbol.Name} is closed for trading.");
            return Close(p, amount > 0 ? amount : p.Amount, Exit(p), comment ?? "");
        }
    }

    public List<object> CloseByHedge(Session session, ulong accountId, double amount, ulong firstId, ulong secondId)
    {
        lock (_gate)
        {
            PositionState first = Position(session, accountId, firstId);
            PositionState second = Position(session, accountId, secondId);
            if (first == second || first.Symbol != second.Symbol || first.Side == second.Side)
                throw new ApiError(400, "NOT_A_HEDGE", "Close by hedge needs two opposite positions of one symbol.");
            if (first.Symbol.Closed)
                throw new ApiError(400, "MARKET_CLOSED", $"{first.Symbol.Name} is closed for trading.");
            double volume = Math.Min(first.Amount, second.Amount);
            if (amount > 0) volume = Math.Min(volume, amount);
            // Both close at the second position's open price, so the pair's result is the difference of the open prices.
            double price = second.OpenPrice;
            return new List<object> { Close(first, volume, price, "close by hedge"), Close(second, volume, price, "close by hedge") };
        }
    }

    public bool CloseAll(Session session, ulong accountId, bool byHedge)
    {
        lock (_gate)
        {
            AccountState account = Account(session, accountId);
            if (byHedge)
            {
                foreach (var bySymbol in account.Positions.Where(p => !p.Symbol.Closed).GroupBy(p => p.Symbol).ToList())
                {
                    var buys = new Queue<PositionState>(bySymbol.Where(p => p.Side > 0));
                    var sells = new Queue<PositionState>(bySymbol.Where(p => p.Side < 0));
                    while (buys.Count > 0 && sells.Count > 0)
                    {
                        PositionState b = buys.Peek(), s = sells.Peek();
                        double volume = Math.Min(b.Amount, s.Amount);
                        Close(b, volume, s.OpenPrice, "close by hedge");
                        Close(s, volume, s.OpenPrice, "close by hedge");
                        if (!account.Positions.Contains(b)) buys.Dequeue();
                        if (!account.Positions.Contains(s)) sells.Dequeue();
                    }
                }
            }
            foreach (PositionState p in account.Positions.Where(p => !p.Symbol.Closed).ToList())
            {
                Close(p, p.Amount, Exit(p), "close all");
            }
            return true;
        }
    }

    public object GetPosition(Session session, ulong accountId, ulong positionId)
    {
        lock (_gate)
        {
            return PositionJson(Position(session, accountId, positionId));
        }
    }

    public List<object> Positions(Session session, ulong accountId)
    {
        lock (_gate)
        {
            return Account(session, accountId).Positions.Select(PositionJson).ToList();
        }
    }

    /// <summary>A position of the account; without an account, of any account of the session's client.</summary>
    private PositionState Position(Session session, ulong accountId, ulong positionId)
    {
        IEnumerable<AccountState> accounts = accountId == 0 ? session.Client.Accounts : new[] { Account(session, accountId) };
        return accounts.SelectMany(a => a.Positions).FirstOrDefault(p => p.Id == positionId)
               ?? throw new ApiError(404, "POSITION_NOT_FOUND", $"Position {positionId} was not found.");
    }

    private object Close(PositionState p, double amount, double price, string comment)
    {
        AccountState account = p.Account;
        double openAmount = p.Amount, openCommission = p.OpenCommission;
        double share = amount / p.Amount;
        double profit = Math.Round(p.Side * (price - p.OpenPrice) * amount * p.Symbol.Cfg.ContractSize * Rate(p.Symbol, p.Side, false), 2) + 0.0;
        double commission = Commission(p.Symbol, amount, price, p.Side);
        account.Balance = Math.Round(account.Balance + profit - commission, 2);
        ulong ticket = _nextTicket++;
        DateTime now = DateTime.UtcNow;
        double remaining = Math.Round(p.Amount - amount, 8);
        if (remaining > 1e-9)
        {
            p.Amount = remaining;
            p.Margin = Math.Round(p.Margin * (1 - share), 2);
            p.OpenCommission = Math.Round(p.OpenCommission * (1 - share), 2);
            _events.ToAccount(account.Id, 3, PositionJson(p));
            if (p.HasSltp) _events.ToAccount(account.Id, 5, SltpJson(p));
        }
        else
        {
            remaining = 0;
            account.Positions.Remove(p);
            if (p.HasSltp) _events.ToAccount(account.Id, 6, p.Id);
            _events.ToAccount(account.Id, 2, p.Id);
        }
        Record(account, new HistoryRecord
        {
            AccountId = account.Id, Ticket = ticket, Type = 10, DateTime = now, SymbolId = p.Symbol.Id, SymbolName = p.Symbol.Name,
            Amount = amount, Side = p.Side, OpenTime = p.Time, OpenPrice = p.OpenPrice, ClosePrice = price, StopLoss = p.StopLoss,
            TakeProfit = p.TakeProfit, Commission = commission, ProfitLoss = profit, Comment = comment, Status = "Closed",
            OpenTicket = p.Id, CloseTicket = ticket, OpenPositionAmount = openAmount, OpenPositionTime = p.Time,
            PositionOpenCommission = openCommission, ReferenceSymbolBidPrice = ReferencePrice(p.Symbol, false),
            ReferenceSymbolAskPrice = ReferencePrice(p.Symbol, true)
        });
        PushSummary(account);
        return new
        {
            id = ticket, accountId = account.Id, clientId = account.Client.Id, closedAmount = amount, remainingAmount = remaining,
            symbolId = p.Symbol.Id, closePrice = price, openPrice = p.OpenPrice, positionId = p.Id, closePositionId = ticket, comment,
            referenceSymbolBid = ReferencePrice(p.Symbol, false), referenceSymbolAsk = ReferencePrice(p.Symbol, true),
            dateTime = now, openPositionDateTime = p.Time, status = 1, profitLoss = profit, commission
        };
    }

    private void Record(AccountState account, HistoryRecord record)
    {
        account.History.Add(record);
        _events.ToAccount(account.Id, 40, record.ToJson());
    }

    private void PushSummary(AccountState account)
    {
        _events.ToAccount(account.Id, 14, SummaryJson(account));
        CheckAlerts(account);
    }

    // ---------------------------------------------------------------- pending orders

    public List<object> PendingOrders(Session session, ulong accountId)
    {
        lock (_gate)
        {
            return Account(session, accountId).Pending.Select(PendingJson).ToList();
        }
    }

    public object PendingOrder(Session session, ulong accountId, ulong orderId)
    {
        lock (_gate)
        {
            return PendingJson(Pending(session, accountId, orderId));
        }
    }

    public object NewPendingOrder(Session session, ulong accountId, ulong symbolId, int type, double price, double amount,
        double? sl, double? tp, string? comment)
    {
        lock (_gate)
        {
            AccountState account = Account(session, accountId);
            SymbolState s = Symbol(symbolId);
            if (type is not (1 or -1 or 2 or -2))
                throw new ApiError(400, "INVALID_ORDER_TYPE", "The type must be 1 BuyLimit, -1 SellLimit, 2 BuyStop or -2 SellStop.");
            CheckVolume(s, amount);
            CheckOpen(s, type > 0 ? 1 : -1);
            CheckPendingPrice(s, type, price);
            CheckSltp(type > 0 ? 1 : -1, price, sl, tp);
            var o = new PendingState
            {
                Id = _nextTicket++, Account = account, Symbol = s, Type = type, Price = Math.Round(price, s.Cfg.Digits), Amount = amount,
                StopLoss = Positive(sl), TakeProfit = Positive(tp), Comment = comment ?? "", Time = DateTime.UtcNow
            };
            account.Pending.Add(o);
            Record(account, new HistoryRecord
            {
                AccountId = account.Id, Ticket = o.Id, Type = PendingHistoryType(type), DateTime = o.Time, SymbolId = s.Id,
                SymbolName = s.Name, Amount = amount, Side = o.Side, OpenPrice = o.Price, StopLoss = o.StopLoss,
                TakeProfit = o.TakeProfit, Comment = o.Comment, Status = "Placed"
            });
            _events.ToAccount(account.Id, 11, PendingJson(o));
            return PendingJson(o);
        }
    }

    public object UpdatePendingOrder(Session session, ulong accountId, ulong orderId, double price, double amount, double? sl, double? tp, string? comment)
    {
        lock (_gate)
        {
            PendingState o = Pending(session, accountId, orderId);
            CheckVolume(o.Symbol, amount);
            CheckPendingPrice(o.Symbol, o.Type, price);
            CheckSltp(o.Side, price, sl, tp);
            o.Price = Math.Round(price, o.Symbol.Cfg.Digits);
            o.Amount = amount;
            o.StopLoss = Positive(sl);
            o.TakeProfit = Positive(tp);
            if (comment != null) o.Comment = comment;
            _events.ToAccount(o.Account.Id, 12, PendingJson(o));
            return PendingJson(o);
        }
    }

    public ulong DeletePendingOrder(Session session, ulong accountId, ulong orderId)
    {
        lock (_gate)
        {
            PendingState o = Pending(session, accountId, orderId);
            o.Account.Pending.Remove(o);
            _events.ToAccount(o.Account.Id, 13, o.Id);
            return o.Id;
        }
    }

    public bool DeleteAllPendingOrders(Session session, ulong accountId)
    {
        lock (_gate)
        {
            AccountState account = Account(session, accountId);
            foreach (PendingState o in account.Pending.ToList())
            {
                account.Pending.Remove(o);
                _events.ToAccount(account.Id, 13, o.Id);
            }
            return true;
        }
    }

    private PendingState Pending(Session session, ulong accountId, ulong orderId)
    {
        IEnumerable<AccountState> accounts = accountId == 0 ? session.Client.Accounts : new[] { Account(session, accountId) };
        return accounts.SelectMany(a => a.Pending).FirstOrDefault(o => o.Id == orderId)
               ?? throw new ApiError(404, "ORDER_NOT_FOUND", $"Pending order {orderId} was not found.");
    }

    private static int PendingHistoryType(int type) => type switch { 1 => 7, -1 => 6, 2 => 8, _ => 9 };

    private static double? Positive(double? v) => v > 0 ? v : null;

    private static void CheckPendingPrice(SymbolState s, int type, double price)
    {
        bool ok = type switch
        {
            1 => price < s.Ask,
            -1 => price > s.Bid,
            2 => price > s.Ask,
            _ => price < s.Bid
        };
        if (!(price > 0) || !ok)
            throw new ApiError(400, "INVALID_PRICE", $"Price {price} is on the wrong side of the market ({s.Bid}/{s.Ask}) for this order type.");
    }

    /// <summary>A stop loss lies on the losing side of the reference price, a take profit on the winning side.</summary>
    private static void CheckSltp(int side, double reference, double? sl, double? tp)
    {
        if (sl > 0 && (side > 0 ? sl >= reference : sl <= reference))
            throw new ApiError(400, "INVALID_STOP_LOSS", $"Stop loss {sl} is on the wrong side of {reference}.");
        if (tp > 0 && (side > 0 ? tp <= reference : tp >= reference))
            throw new ApiError(400, "INVALID_TAKE_PROFIT", $"Take profit {tp} is on the wrong side of {reference}.");
    }

    // ---------------------------------------------------------------- SL/TP (one record per position, id = position id)

    public List<object> SltpOrders(Session session, ulong accountId)
    {
        lock (_gate)
        {
            return Account(session, accountId).Positions.Where(p => p.HasSltp).Select(SltpJson).ToList();
        }
    }

    public object SltpOrder(Session session, ulong accountId, ulong id)
    {
        lock (_gate)
        {
            PositionState p = Position(session, accountId, id);
            if (!p.HasSltp) throw new ApiError(404, "SLTP_NOT_FOUND", $"Position {id} has no SL/TP.");
            return SltpJson(p);
        }
    }

    /// <summary>Sets (or, with neither value, removes) the stop loss and take profit of a position.</summary>
    public object SetSltp(Session session, ulong accountId, ulong positionId, double? sl, double? tp)
    {
        lock (_gate)
        {
            PositionState p = Position(session, accountId, positionId);
            CheckSltp(p.Side, Exit(p), sl, tp);
            bool had = p.HasSltp;
            p.StopLoss = Positive(sl);
            p.TakeProfit = Positive(tp);
            p.SltpTime = DateTime.UtcNow;
            Record(p.Account, new HistoryRecord
            {
                AccountId = p.Account.Id, Ticket = _nextTicket++, Type = 11, DateTime = p.SltpTime.Value, SymbolId = p.Symbol.Id,
                SymbolName = p.Symbol.Name, Amount = p.Amount, Side = p.Side, OpenTime = p.Time, OpenPrice = p.OpenPrice,
                StopLoss = p.StopLoss, TakeProfit = p.TakeProfit, OpenTicket = p.Id, Comment = "SL/TP", Status = "Modified"
            });
            if (p.HasSltp) _events.ToAccount(p.Account.Id, had ? 5 : 4, SltpJson(p));
            else if (had) _events.ToAccount(p.Account.Id, 6, p.Id);
            _events.ToAccount(p.Account.Id, 3, PositionJson(p));
            return SltpJson(p);
        }
    }

    public long DeleteSltp(Session session, ulong accountId, ulong id)
    {
        lock (_gate)
        {
            PositionState p = Position(session, accountId, id);
            if (!p.HasSltp) throw new ApiError(404, "SLTP_NOT_FOUND", $"Position {id} has no SL/TP.");
            SetSltp(session, accountId, id, null, null);
            return 1;
        }
    }

    public bool DeleteAllSltp(Session session, ulong accountId)
    {
        lock (_gate)
        {
            foreach (PositionState p in Account(session, accountId).Positions.Where(p => p.HasSltp).ToList())
            {
                SetSltp(session, accountId, p.Id, null, null);
            }
            return true;
        }
    }

    // ---------------------------------------------------------------- price-driven work

    /// <summary>After each price step: pending orders that the price crossed fill, SL/TP close, alerts fire.</summary>
    public void OnPrices()
    {
        lock (_gate)
        {
            foreach (AccountState account in _clients.SelectMany(c => c.Accounts))
            {
                foreach (PendingState o in account.Pending.Where(o => !o.Symbol.Closed).ToList())
                {
                    SymbolState s = o.Symbol;
                    bool hit = o.Type switch
                    {
                        1 => s.Ask <= o.Price,
                        -1 => s.Bid >= o.Price,
                        2 => s.Ask >= o.Price,
                        _ => s.Bid <= o.Price
                    };
                    if (!hit) continue;
                    account.Pending.Remove(o);
                    _events.ToAccount(account.Id, 13, o.Id);
                    try
                    {
                        Open(account, s, o.Side, o.Amount, string.IsNullOrEmpty(o.Comment) ? $"#{o.Id}" : o.Comment, o.StopLoss, o.TakeProfit);
                    }
                    catch (ApiError e)
                    {
                        SendMail(account.Client, null, "Dealing", 3, $"Pending order #{o.Id} cancelled", e.Message);
                    }
                }
                foreach (PositionState p in account.Positions.Where(p => p.HasSltp && !p.Symbol.Closed).ToList())
                {
                    double price = Exit(p);
                    bool stop = p.StopLoss.HasValue && (p.Side > 0 ? price <= p.StopLoss : price >= p.StopLoss);
                    bool take = p.TakeProfit.HasValue && (p.Side > 0 ? price >= p.TakeProfit : price <= p.TakeProfit);
                    if (stop || take) Close(p, p.Amount, price, stop ? "[sl]" : "[tp]");
                }
                CheckAlerts(account);
            }
        }
    }

    /// <summary>Accounts with open positions get a fresh summary (equity moves with the prices).</summary>
    public void PushSummaries()
    {
        lock (_gate)
        {
            foreach (AccountState account in _clients.SelectMany(c => c.Accounts).Where(a => a.Positions.Count > 0))
            {
                _events.ToAccount(account.Id, 14, SummaryJson(account));
            }
        }
    }

    // ---------------------------------------------------------------- alerts

    public object AlertJson(AlertState a) => new
    {
        id = a.Id, accountId = a.Account.Id, symbolId = a.SymbolId, condition = a.Condition, type = a.Type, value = a.Value,
        enabled = a.Enabled, hitDateTime = a.HitTime, hitPrice = a.HitPrice
    };

    public List<object> Alerts(Session session, ulong accountId)
    {
        lock (_gate)
        {
            return Account(session, accountId).Alerts.Select(AlertJson).ToList();
        }
    }

    public object Alert(Session session, ulong accountId, ulong id)
    {
        lock (_gate)
        {
            return AlertJson(FindAlert(session, accountId, id));
        }
    }

    public object SaveAlert(Session session, ulong accountId, ulong id, ulong? symbolId, int condition, int type, double value, bool enabled)
    {
        lock (_gate)
        {
            if (condition is < 1 or > 12) throw new ApiError(400, "INVALID_CONDITION", "The condition must be 1..12.");
            if (type is not (1 or 2)) throw new ApiError(400, "INVALID_ALERT_TYPE", "The type must be 1 (sound) or 2 (SMS).");
            if (condition <= 4 && (symbolId is null or 0 || _market.Find(symbolId.Value) == null))
                throw new ApiError(404, "SYMBOL_NOT_FOUND", $"Symbol {symbolId} was not found.");
            AlertState alert;
            if (id == 0)
            {
                alert = new AlertState { Id = _nextAlert++, Account = Account(session, accountId) };
                alert.Account.Alerts.Add(alert);
            }
            else
            {
                alert = FindAlert(session, accountId, id);
            }
            alert.SymbolId = condition <= 4 ? symbolId : symbolId is 0 ? null : symbolId;
            alert.Condition = condition;
            alert.Type = type;
            alert.Value = value;
            alert.Enabled = enabled;
            if (enabled)
            {
                alert.HitTime = null;
                alert.HitPrice = null;
            }
            _events.ToAccount(alert.Account.Id, id == 0 ? 17 : 18, AlertJson(alert));
            return AlertJson(alert);
        }
    }

    public long DeleteAlert(Session session, ulong accountId, ulong id)
    {
        lock (_gate)
        {
            AlertState alert = FindAlert(session, accountId, id);
            alert.Account.Alerts.Remove(alert);
            _events.ToAccount(alert.Account.Id, 19, alert.Id);
            return 1;
        }
    }

    private AlertState FindAlert(Session session, ulong accountId, ulong id)
    {
        IEnumerable<AccountState> accounts = accountId == 0 ? session.Client.Accounts : new[] { Account(session, accountId) };
        return accounts.SelectMany(a => a.Alerts).FirstOrDefault(a => a.Id == id)
               ?? throw new ApiError(404, "ALERT_NOT_FOUND", $"Alert {id} was not found.");
    }

    /// <summary>An enabled alert whose condition holds fires once: it is stamped and disabled.</summary>
    private void CheckAlerts(AccountState account)
    {
        if (!account.Alerts.Any(a => a.Enabled)) return;
        var s = Summary(account);
        foreach (AlertState alert in account.Alerts.Where(a => a.Enabled))
        {
            SymbolState? symbol = alert.SymbolId is ulong id ? _market.Find(id) : null;
            double? observed = alert.Condition switch
            {
                1 or 2 => symbol?.Bid,
                3 or 4 => symbol?.Ask,
                5 or 6 => s.Balance,
                7 or 8 => s.Equity,
                9 or 10 => s.Used > 0 ? s.Level : null,
                _ => s.Floating
            };
            if (observed is not double v) continue;
            bool greater = alert.Condition % 2 == 1;
            if (greater ? v <= alert.Value : v >= alert.Value) continue;
            alert.Enabled = false;
            alert.HitTime = DateTime.UtcNow;
            alert.HitPrice = v;
            _events.ToAccount(account.Id, 18, AlertJson(alert));
        }
    }

    // ---------------------------------------------------------------- mails and news

    public object MailJson(MailState m) => new
    {
        id = m.Id, senderUsername = m.SenderUsername, senderName = m.SenderName, subject = m.Subject, dateTime = m.Time,
        unread = m.Unread, senderType = m.SenderType
    };

    public List<object> Mails(Session session)
    {
        lock (_gate)
        {
            return session.Client.Inbox.OrderByDescending(m => m.Time).Select(MailJson).ToList();
        }
    }

    public string ReadMail(Session session, ulong mailId)
    {
        lock (_gate)
        {
            MailState mail = session.Client.Inbox.FirstOrDefault(m => m.Id == mailId)
                             ?? throw new ApiError(404, "MAIL_NOT_FOUND", $"Mail {mailId} was not found.");
            mail.Unread = false;
            return mail.Content;
        }
    }

    public long DeleteMail(Session session, ulong mailId)
    {
        lock (_gate)
        {
            MailState mail = session.Client.Inbox.FirstOrDefault(m => m.Id == mailId)
                             ?? throw new ApiError(404, "MAIL_NOT_FOUND", $"Mail {mailId} was not found.");
            session.Client.Inbox.Remove(mail);
            _events.ToClient(session.Client, 16, mail.Id);
            return 1;
        }
    }

    public long SendToUser(Session session, string? userName, string? subject, string? content)
    {
        lock (_gate)
        {
            ClientState to = FindClient(userName) ?? throw new ApiError(404, "USER_NOT_FOUND", $"User {userName} was not found.");
            return (long)SendMail(to, session.Client.UserName, session.Client.FullName, 2, subject, content).Id;
        }
    }

    public long SendToDepartment(Session session, ulong departmentId, string? subject, string? content)
    {
        lock (_gate)
        {
            if (!_departmentMail.TryGetValue(departmentId, out List<MailState>? box))
                throw new ApiError(404, "DEPARTMENT_NOT_FOUND", $"Department {departmentId} was not found.");
            if (string.IsNullOrWhiteSpace(subject)) throw new ApiError(400, "SUBJECT_REQUIRED", "A subject is required.");
            var mail = new MailState
            {
                Id = _nextMail++, SenderUsername = session.Client.UserName, SenderName = session.Client.FullName, Subject = subject,
                Content = content ?? "", Time = DateTime.UtcNow, SenderType = 2
            };
            box.Add(mail);
            return (long)mail.Id;
        }
    }

    private MailState SendMail(ClientState to, string? senderUserName, string senderName, int senderType, string? subject, string? content)
    {
        if (string.IsNullOrWhiteSpace(subject)) throw new ApiError(400, "SUBJECT_REQUIRED", "A subject is required.");
        var mail = new MailState
        {
            Id = _nextMail++, SenderUsername = senderUserName, SenderName = senderName, Subject = subject, Content = content ?? "",
            Time = DateTime.UtcNow, SenderType = senderType
        };
        to.Inbox.Add(mail);
        _events.ToClient(to, 15, MailJson(mail));
        return mail;
    }

    public List<object> News(DateTime started) => _settings.News.Select((n, i) => (object)new
    {
        id = (ulong)(i + 1), dateTime = started.AddMinutes(-n.MinutesAgo), title = n.Title, link = n.Link, newsProviderName = n.Provider
    }).ToList();
}
