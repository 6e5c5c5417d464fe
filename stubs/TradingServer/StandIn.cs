// The trading-server stand-in's web application: Kestrel on 127.0.0.1, token checks, and the REST
// routes the BriveTra client calls (paths and bodies as the client code writes them).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace TradingServer;

/// <summary>Request body fields of every route the client calls (read in any case; ids may be strings).</summary>
public sealed class Body
{
    public ulong? AccountId { get; set; }
    public ulong? ClientId { get; set; }
    public ulong? Id { get; set; }
    public ulong? PositionId { get; set; }
    public ulong? OrderId { get; set; }
    public ulong? MailId { get; set; }
    public ulong? SymbolId { get; set; }
    public ulong? FirstPositionId { get; set; }
    public ulong? SecondPositionId { get; set; }
    public ulong? DepartmentId { get; set; }
    public JsonElement? Side { get; set; }
    public JsonElement? Type { get; set; }
    public JsonElement? Condition { get; set; }
    public JsonElement? SessionId { get; set; }
    public double? Amount { get; set; }
    public double? Price { get; set; }
    public double? Value { get; set; }
    public double? StopLoss { get; set; }
    public double? TakeProfit { get; set; }
    public double? Deposit { get; set; }
    public bool? Enabled { get; set; }
    public int? Period { get; set; }
    public int? NumbersOfCandles { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string? Comment { get; set; }
    public string? Name { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? RefreshToken { get; set; }
    public string? OldPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? ToUsername { get; set; }
    public string? Subject { get; set; }
    public string? Content { get; set; }
}

public static class StandIn
{
    private static readonly HashSet<string> Anonymous = new(StringComparer.OrdinalIgnoreCase)
    {
        "/api/v2/client/Auth/Login", "/api/v2/client/Auth/refresh-token", "/api/Login/Login", "/api/Login/RefreshToken",
        "/api/DemoAccounts/CreateWithoutUsername", "/api/Clients/ResetPassword", "/api/ServerTime"
    };

    // Enum names the client may send instead of numbers (its serializer writes enums as camelCase names).
    private static readonly Dictionary<string, int> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["buy"] = 1, ["sell"] = -1, ["buyLimit"] = 1, ["sellLimit"] = -1, ["buyStop"] = 2, ["sellStop"] = -2,
        ["bidGreater"] = 1, ["bidLess"] = 2, ["askGreater"] = 3, ["askLess"] = 4, ["balanceGreater"] = 5, ["balanceLess"] = 6,
        ["equityGreater"] = 7, ["equityLess"] = 8, ["marginLevelGreater"] = 9, ["marginLevelLess"] = 10,
        ["profitLossGreater"] = 11, ["profitLossLess"] = 12, ["soundAlertType"] = 1, ["smsAlertType"] = 2
    };

    /// <summary>Builds the app (not started) listening on <paramref name="url"/>, which must be on 127.0.0.1.</summary>
    public static WebApplication Create(string url, string? settingsFile = null, string? tlsUrl = null)
    {
        foreach (string address in new[] { url, tlsUrl }.Where(a => !string.IsNullOrWhiteSpace(a)))
        {
            var uri = new Uri(address!);
            if (!IPAddress.TryParse(uri.Host, out IPAddress? ip) || !IPAddress.IsLoopback(ip))
            {
                throw new ArgumentException("The stand-in listens on 127.0.0.1 only.", nameof(url));
            }
        }
        ServerSettings settings = ServerSettings.Load(settingsFile);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrWhiteSpace(tlsUrl))
        {
            builder.WebHost.UseUrls(url);
        }
        else
        {
            var certificate = SelfSignedCertificate(settings.TlsCertificateFile);
            builder.WebHost.UseUrls(url, tlsUrl);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(o => o.ServerCertificate = certificate));
        }
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => Json.Configure(o.SerializerOptions));
        builder.Services.AddSignalR().AddJsonProtocol(o => Json.Configure(o.PayloadSerializerOptions));
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<Market>();
        builder.Services.AddSingleton<EventStreams>();
        builder.Services.AddSingleton<Broker>();
        builder.Services.AddHostedService<Ticker>();

        WebApplication app = builder.Build();
        Broker broker = app.Services.GetRequiredService<Broker>();
        Market market = app.Services.GetRequiredService<Market>();
        EventStreams streams = app.Services.GetRequiredService<EventStreams>();
        DateTime started = DateTime.UtcNow;

        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            try
            {
                string path = context.Request.Path.Value ?? "";
                if ((path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !Anonymous.Contains(path.TrimEnd('/')))
                    || path.StartsWith("/ws", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/hubs/", StringComparison.OrdinalIgnoreCase))
                {
                    context.Items["session"] = broker.Authenticate(TokenOf(context));
                }
                if (IsEventsPath(context))
                {
                    if (!context.WebSockets.IsWebSocketRequest)
                        throw new ApiError(400, "WEBSOCKET_REQUIRED", "This path takes a WebSocket connection.");
                    await streams.RunAsync(context, S(context));
                    return;
                }
                await next();
            }
            catch (ApiError e) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = e.Status;
                await context.Response.WriteAsJsonAsync(new { code = e.Code, message = e.Message });
            }
        });

        MapAuth(app, broker, settings);
        MapAccounts(app, broker, market, settings);
        MapTrading(app, broker);
        MapMarket(app, market, settings);
        MapNotifications(app, broker, started);
        MapOutsideServices(app, settings);
        app.MapHub<MarketDataHub>("/hubs/marketdata");
        app.MapFallback("/api/{**rest}", (HttpContext c) =>
            Results.Json(new { code = "NOT_FOUND", message = $"{c.Request.Method} {c.Request.Path} is not served." }, statusCode: 404));
        return app;
    }

    private static bool IsEventsPath(HttpContext c) =>
        c.Request.Path.Equals("/ws/stream=events", StringComparison.OrdinalIgnoreCase)
        || (c.Request.Path.Equals("/ws", StringComparison.OrdinalIgnoreCase) && c.Request.Query["stream"] == "events");

    private static string? TokenOf(HttpContext c)
    {
        string header = c.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header[7..].Trim();
        string? query = c.Request.Query["access_token"];
        return string.IsNullOrEmpty(query) ? null : query;
    }

    private static Session S(HttpContext c) => (Session)c.Items["session"]!;

    private static ulong N(ulong? v) => v ?? 0;

    private static int Code(JsonElement? e, string field)
    {
        if (e is JsonElement v)
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
            if (v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString() ?? "";
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
                if (Codes.TryGetValue(s, out n)) return n;
            }
        }
        throw new ApiError(400, "INVALID_" + field.ToUpperInvariant(), $"{field} is missing or not valid.");
    }

    // ---------------------------------------------------------------- auth, sessions, password, demo accounts

    private static void MapAuth(WebApplication app, Broker broker, ServerSettings settings)
    {
        IResult Login(HttpContext c, Body? b, bool nested)
        {
            Broker.LoginResult r = broker.Login(b?.Username, b?.Password, c.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1",
                c.Request.Headers.UserAgent.ToString());
            var reply = SessionFields(settings, r.Token, r.RefreshToken);
            reply["lastLoginTime"] = broker.TakeLastLogin(r.Session.Client);
            Dictionary<string, object?> client = ClientFields(broker, r.Session.Client, r.UserName);
            if (nested) reply["client"] = client;
            else foreach (var kv in client) reply[kv.Key] = kv.Value;
            return Results.Json(reply);
        }

        app.MapPost("/api/v2/client/Auth/Login", (HttpContext c, [FromBody] Body? b) => Login(c, b, nested: false));
        app.MapPost("/api/Login/Login", (HttpContext c, [FromBody] Body? b) => Login(c, b, nested: true));
        app.MapPost("/api/v2/client/Auth/refresh-token", ([FromBody] Body? b) =>
        {
            var (token, refresh) = broker.Refresh(b?.RefreshToken);
            return Results.Json(new { token, refreshToken = refresh, tokenExpiry = settings.TokenMinutes });
        });
        app.MapPost("/api/Login/RefreshToken", ([FromBody] Body? b) =>
        {
            var (token, refresh) = broker.Refresh(b?.RefreshToken);
            Session session = broker.Authenticate(token);
            var reply = SessionFields(settings, token, refresh);
            reply["client"] = ClientFields(broker, session.Client, session.Client.UserName);
            return Results.Json(reply);
        });
        app.MapPost("/api/v2/client/Auth/logout", (HttpContext c) => { broker.Logout(S(c)); return Results.Json(new { message = "Logged out." }); });
        app.MapPost("/api/Logout/Logout", (HttpContext c) => { broker.Logout(S(c)); return Results.Json(true); });

        app.MapPost("/api/WebSocket/Subscribe", (HttpContext c, [FromBody] Body? b) =>
        {
            broker.Subscribe(S(c), N(b?.AccountId), true);
            return Results.Json($"Subscribed to account {S(c).CurrentAccount}");
        });
        app.MapGet("/api/WebSocket/Unsubscribe", (HttpContext c, ulong accountId) =>
        {
            broker.Subscribe(S(c), accountId, false);
            return Results.Json($"Unsubscribed from account {accountId}");
        });

        app.MapGet("/api/v2/client/Sessions", (HttpContext c, int? page, int? limit) =>
            Results.Json(broker.Sessions(S(c), page ?? 1, limit ?? 50).Select(s => new
            {
                sessionId = s.Id, sessionType = s.Type, isActive = s.Active, loginTime = s.LoginTime, ip = s.Ip, childName = s.ChildName
            })));
        app.MapPost("/api/v2/client/Sessions/Disconnect", (HttpContext c, [FromBody] Body? b) =>
        {
            string? id = b?.SessionId is JsonElement e ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()) : null;
            return Results.Json(new { message = broker.Disconnect(S(c), id) });
        });

        app.MapPost("/api/Clients/ChangePassword", (HttpContext c, [FromBody] Body? b) =>
        {
            var (success, message) = broker.ChangePassword(S(c), N(b?.ClientId), b?.OldPassword, b?.NewPassword, b?.ConfirmPassword);
            return Results.Json(new { success, message });
        });
        app.MapPost("/api/Clients/ResetPassword", ([FromBody] Body? b) =>
        {
            string resetToken = broker.ResetPassword(b?.Username, b?.Email);
            return Results.Json(new { success = true, message = "A reset token was issued.", resetToken });
        });
        app.MapPost("/api/DemoAccounts/CreateWithoutUsername", ([FromBody] Body? b) =>
        {
            var (client, account) = broker.CreateDemo(b?.Name, b?.Country, b?.Address, b?.Deposit ?? 0, b?.Email, b?.Phone);
            return Results.Json(new
            {
                clientID = client.Id, accountID = account.Id, firstName = client.FirstName, userName = client.UserName,
                password = client.Password, investorPassword = client.InvestorPassword, email = client.Email
            });
        });
    }

    private static Dictionary<string, object?> SessionFields(ServerSettings settings, string token, string refreshToken)
    {
        return new Dictionary<string, object?>
        {
            ["token"] = token,
            ["refreshToken"] = refreshToken,
            ["tokenExpiry"] = settings.TokenMinutes,
            ["gmtOffset"] = settings.General.GmtOffset,
            ["serverGmtOffset"] = settings.ServerGmtOffset,
            ["enableNews"] = settings.News.Count > 0,
            ["sliderNewsContent"] = string.Join("  |  ", settings.News.Select(n => n.Title)),
            ["privateSliderNewsContent"] = "",
            ["isTermsAccepted"] = true,
            ["requireChangePassword"] = false,
            ["lastTickTime"] = DateTime.UtcNow,
            ["companyName"] = settings.CompanyName,
            ["decimalPlacesForAmountFormatting"] = settings.DecimalPlacesForAmountFormatting,
            ["doublePlacesForAmountFormatting"] = settings.DecimalPlacesForAmountFormatting,
            ["reQuoteTimeoutDuration"] = "00:00:10"
        };
    }

    private static Dictionary<string, object?> ClientFields(Broker broker, ClientState c, string userName)
    {
        var fields = JsonSerializer.SerializeToElement(broker.ClientJson(c), Json.Options)
            .EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        fields["userName"] = userName;
        return fields;
    }

    // ---------------------------------------------------------------- accounts, parameters, symbols

    private static void MapAccounts(WebApplication app, Broker broker, Market market, ServerSettings settings)
    {
        app.MapGet("/api/ServerTime", () => Results.Json(new { serverUtc = DateTime.UtcNow }));

        app.MapPost("/api/Clients/GeneralParameters", (HttpContext c, [FromBody] Body? b) =>
        {
            broker.Client(S(c), N(b?.ClientId));
            GeneralSettings g = settings.General;
            return Results.Json(new
            {
                gmtOffset = g.GmtOffset, marginCallPoint = g.MarginCallPoint, minimumLiquidationPoint = g.MinimumLiquidationPoint,
                maximumLiquidationPoint = g.MaximumLiquidationPoint, minimumLiquidationType = g.MinimumLiquidationType, autoLiquidation = g.AutoLiquidation
            });
        });
        app.MapPost("/api/Clients/SymbolsParameters", (HttpContext c, [FromBody] Body? b) =>
        {
            broker.Client(S(c), N(b?.ClientId));
            return Results.Json(market.Symbols.Select(s => new
            {
                symbolId = s.Id, spreadType = 0, spreadValue = s.Cfg.SpreadPoints, initialMarginType = s.Cfg.InitialMarginType,
                initialMargin = s.Cfg.InitialMargin, initialMarginReferenceSymbolCalculationType = s.Cfg.ReferenceCalculation,
                minimumAmountPerDeal = s.Cfg.MinVolume, maximumAmountPerDeal = s.Cfg.MaxVolume,
                openCommissionType = s.Cfg.CommissionType, openCommissionValue = s.Cfg.CommissionValue,
                closeCommissionType = s.Cfg.CommissionType, closeCommissionValue = s.Cfg.CommissionValue
            }));
        });
        app.MapPost("/api/Symbols/All", (HttpContext c, [FromBody] Body? b) =>
        {
            broker.Client(S(c), N(b?.ClientId));
            return Results.Json(market.Symbols.Select(s => SymbolJson(market, s)));
        });
        app.MapPost("/api/Symbols/SymbolById", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(SymbolJson(market, market.Find(N(b?.Id)) ?? throw new ApiError(404, "SYMBOL_NOT_FOUND", $"Symbol {b?.Id} was not found."))));
        app.MapPost("/api/Symbols/SymbolByName", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(SymbolJson(market, market.Find(b?.Name ?? "") ?? throw new ApiError(404, "SYMBOL_NOT_FOUND", $"Symbol {b?.Name} was not found."))));
        IResult Groups() => Results.Json(market.Groups.Select(g => new { id = g.Id, parentId = g.ParentId, name = g.Name }));
        app.MapGet("/api/SymbolsGroup/All", Groups);
        app.MapGet("/api/v2/shared/SymbolsGroup/All", Groups);

        // V1 account calls.
        app.MapPost("/api/Accounts/All", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.Read(() => broker.Client(S(c), N(b?.ClientId)).Accounts.Select(broker.AccountJson).ToList())));
        app.MapPost("/api/Accounts/Account", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.Read(() => broker.AccountJson(broker.Account(S(c), N(b?.Id))))));
        app.MapPost("/api/Accounts/AccountDetails", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.Read(() => broker.Client(S(c), N(b?.ClientId)).Accounts.Select(broker.DetailsJson).ToList())));
        app.MapPost("/api/Accounts/Summary", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.Read(() => broker.SummaryJson(broker.Account(S(c), N(b?.Id))))));
        app.MapPost("/api/Accounts/History", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.Read(() => broker.History(broker.Account(S(c), N(b?.AccountId)), b?.From ?? DateTime.MinValue, b?.To ?? DateTime.MaxValue))));

        // V2 account calls.
        app.MapGet("/api/v2/shared/Accounts/clients/{clientId}", (HttpContext c, ulong clientId) =>
            Results.Json(broker.Read(() => broker.Client(S(c), clientId).Accounts.Select(broker.AccountJson).ToList())));
        app.MapGet("/api/v2/shared/Accounts/clients/{clientId}/details", (HttpContext c, ulong clientId) =>
            Results.Json(broker.Read(() => broker.Client(S(c), clientId).Accounts.Select(broker.DetailsJson).ToList())));
        app.MapGet("/api/v2/shared/Accounts/{accountId}", (HttpContext c, ulong accountId) =>
            Results.Json(broker.Read(() => broker.AccountJson(broker.Account(S(c), accountId)))));
        app.MapGet("/api/v2/shared/Accounts/{accountId}/summary", (HttpContext c, ulong accountId) =>
            Results.Json(broker.Read(() => broker.SummaryJson(broker.Account(S(c), accountId)))));
        app.MapGet("/api/v2/shared/Accounts/{accountId}/history", (HttpContext c, ulong accountId, DateTime? from, DateTime? to) =>
            Results.Json(broker.Read(() => broker.History(broker.Account(S(c), accountId),
                from?.ToUniversalTime() ?? DateTime.MinValue, to?.ToUniversalTime() ?? DateTime.MaxValue))));
        app.MapGet("/api/v2/shared/Clients/{clientId}", (HttpContext c, ulong clientId) =>
            Results.Json(broker.ClientJson(broker.Client(S(c), clientId))));
    }

    private static object SymbolJson(Market market, SymbolState s)
    {
        Tick t = market.Snapshot(s);
        return new
        {
            id = s.Id, description = s.Cfg.Description, name = s.Name, hexColor = s.Cfg.Color, parentId = s.Cfg.GroupId,
            referenceSymbolId = s.Cfg.ReferenceSymbolId, amountUnitId = 0, mainUnitFactor = 1.0, calculationType = 1,
            referenceSymbolCalculationType = s.Cfg.ReferenceCalculation, digits = s.Cfg.Digits, tickSize = s.Point,
            contractSize = s.Cfg.ContractSize, minVolume = s.Cfg.MinVolume, maxVolume = s.Cfg.MaxVolume, volumeStep = s.Cfg.VolumeStep,
            contractName = s.Name, isUsed = true, requotable = false, tradeType = 0, tradeMode = s.Cfg.TradeMode,
            tradeStatus = s.Closed ? 1 : 0, enableDelivery = false,
            tradingTimes = new
            {
                enableExpiry = false, expiryDate = (string?)null, weeklyOpenDay = 0, weeklyOpenFrom = "00:00:00", weeklyCloseDay = 0,
                weeklyCloseTo = "00:00:00", dailyClosingTimes = Array.Empty<object>()
            },
            marketOrderType = 2, isVisible = true, bid = t.Bid, ask = t.Ask, high = t.High, low = t.Low, open = s.DayOpen,
            close = t.Bid, last = t.Bid, settlement = 0.0, lastQuoteTime = t.Timestamp
        };
    }

    // ---------------------------------------------------------------- orders and positions

    private static void MapTrading(WebApplication app, Broker broker)
    {
        app.MapPost("/api/MarketOrders/New", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.OpenMarketOrder(S(c), N(b?.AccountId), Code(b?.Side, "Side"), b?.Amount ?? 0, N(b?.SymbolId), b?.Comment)));
        app.MapPost("/api/MarketOrders/Close", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.ClosePosition(S(c), N(b?.AccountId), N(b?.PositionId), b?.Amount ?? 0, b?.Comment)));
        app.MapPost("/api/MarketOrders/CloseByHedge", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.CloseByHedge(S(c), N(b?.AccountId), b?.Amount ?? 0, N(b?.FirstPositionId), N(b?.SecondPositionId))));
        app.MapPost("/api/Batch/CloseAllMarketOrders", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.CloseAll(S(c), N(b?.AccountId), false)));
        app.MapPost("/api/Batch/CloseAllMarketOrdersByHedge", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.CloseAll(S(c), N(b?.AccountId), true)));
        app.MapPost("/api/Batch/DeleteAllPendingOrders", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.DeleteAllPendingOrders(S(c), N(b?.AccountId))));
        app.MapPost("/api/Batch/DeleteAllSLTPOrders", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.DeleteAllSltp(S(c), N(b?.AccountId))));
        app.MapPost("/api/Positions/All", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.Positions(S(c), N(b?.AccountId))));
        app.MapPost("/api/Positions/Position", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.GetPosition(S(c), N(b?.AccountId), N(b?.PositionId))));

        app.MapPost("/api/PendingOrders/All", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.PendingOrders(S(c), N(b?.AccountId))));
        app.MapPost("/api/PendingOrders/Order", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.PendingOrder(S(c), N(b?.AccountId), N(b?.OrderId ?? b?.Id))));
        app.MapPost("/api/PendingOrders/New", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.NewPendingOrder(S(c), N(b?.AccountId), N(b?.SymbolId), Code(b?.Type, "Type"), b?.Price ?? 0, b?.Amount ?? 0,
                b?.StopLoss, b?.TakeProfit, b?.Comment)));
        app.MapPut("/api/PendingOrders/Update", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.UpdatePendingOrder(S(c), N(b?.AccountId), N(b?.Id), b?.Price ?? 0, b?.Amount ?? 0, b?.StopLoss, b?.TakeProfit, b?.Comment)));
        app.MapDelete("/api/PendingOrders/Delete", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.DeletePendingOrder(S(c), N(b?.AccountId), N(b?.Id))));

        app.MapPost("/api/SLTPOrders/All", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.SltpOrders(S(c), N(b?.AccountId))));
        app.MapPost("/api/SLTPOrders/Order", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.SltpOrder(S(c), N(b?.AccountId), N(b?.Id))));
        app.MapPost("/api/SLTPOrders/New", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SetSltp(S(c), N(b?.AccountId), N(b?.PositionId), b?.StopLoss, b?.TakeProfit)));
        app.MapPut("/api/SLTPOrders/Update", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SetSltp(S(c), N(b?.AccountId), N(b?.Id), b?.StopLoss, b?.TakeProfit)));
        app.MapDelete("/api/SLTPOrders/Delete", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.DeleteSltp(S(c), N(b?.AccountId), N(b?.Id))));
    }

    // ---------------------------------------------------------------- candles

    private static void MapMarket(WebApplication app, Market market, ServerSettings settings)
    {
        SymbolState Find(ulong id) => market.Find(id) ?? throw new ApiError(404, "SYMBOL_NOT_FOUND", $"Symbol {id} was not found.");

        app.MapGet("/api/v2/shared/market-data/Bars/search/custom-period/{symbolId}",
            (ulong symbolId, int timeframe, DateTime from, DateTime to, bool? enabledPagination, int? pageNumber, int? pageSize) =>
            {
                SymbolState s = Find(symbolId);
                List<Bar> bars = market.Candles(s, timeframe, from.ToUniversalTime(), to.ToUniversalTime());
                if (bars.Count == 0) return Results.NoContent();
                IEnumerable<Bar> page = bars.Skip(Math.Max(0, bars.Count - settings.MaxBarsPerRequest));
                if (enabledPagination == true)
                {
                    int size = Math.Clamp(pageSize ?? 100, 1, settings.MaxBarsPerRequest);
                    page = bars.Skip((Math.Max(pageNumber ?? 1, 1) - 1) * size).Take(size);
                }
                return Results.Json(new
                {
                    data = page.Select(bar => new
                    {
                        symbolId = s.Id, symbol = s.Name, dateTime = bar.Time, open = bar.Open, high = bar.High, low = bar.Low,
                        close = bar.Close, volume = bar.Volume
                    }),
                    totalRecords = bars.Count
                });
            });

        object V1(SymbolState s, int timeframe, Bar bar)
        {
            int minutes = Market.TimeframeMinutes(timeframe)!.Value;
            DateTime close = timeframe == 23 ? bar.Time.AddMonths(1) : bar.Time.AddMinutes(minutes);
            return new
            {
                symbolId = s.Id, symbolName = s.Name, openTime = bar.Time, closeTime = close, timeFrame = timeframe, open = bar.Open,
                high = bar.High, low = bar.Low, close = bar.Close, volume = bar.Volume, tickCount = (int)bar.Volume,
                isComplete = close <= DateTime.UtcNow, dateTime = bar.Time,
                dateTimeString = bar.Time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                time = new DateTimeOffset(bar.Time, TimeSpan.Zero).ToUnixTimeSeconds()
            };
        }

        int Timeframe(Body? b) => Market.PeriodToTimeframe(b?.Period ?? 0)
                                  ?? throw new ApiError(400, "INVALID_PERIOD", $"Unknown period {b?.Period}.");

        app.MapPost("/api/Candles/Last", ([FromBody] Body? b) =>
        {
            SymbolState s = Find(N(b?.SymbolId));
            int tf = Timeframe(b);
            int count = Math.Min(b?.NumbersOfCandles is > 0 ? b.NumbersOfCandles.Value : settings.MaxBarsPerRequest, settings.MaxBarsPerRequest);
            return Results.Json(market.LastCandles(s, tf, count).Select(bar => V1(s, tf, bar)));
        });
        app.MapPost("/api/Candles/ChartHistory", ([FromBody] Body? b) =>
        {
            SymbolState s = Find(N(b?.SymbolId));
            int tf = Timeframe(b);
            DateTime to = b?.To ?? DateTime.UtcNow;
            List<Bar> bars = market.Candles(s, tf, b?.From ?? to.AddDays(-7), to);
            return Results.Json(bars.Skip(Math.Max(0, bars.Count - settings.MaxBarsPerRequest)).Select(bar => V1(s, tf, bar)));
        });
    }

    // ---------------------------------------------------------------- alerts, mails, news

    private static void MapNotifications(WebApplication app, Broker broker, DateTime started)
    {
        app.MapPost("/api/Alerts/All", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.Alerts(S(c), N(b?.AccountId))));
        app.MapPost("/api/Alerts/Alert", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.Alert(S(c), N(b?.AccountId), N(b?.Id))));
        app.MapPost("/api/Alerts/New", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SaveAlert(S(c), N(b?.AccountId), 0, b?.SymbolId, Code(b?.Condition, "Condition"), Code(b?.Type, "Type"),
                b?.Value ?? 0, b?.Enabled ?? true)));
        app.MapPut("/api/Alerts/Update", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SaveAlert(S(c), N(b?.AccountId), N(b?.Id) is var id and > 0 ? id : throw new ApiError(404, "ALERT_NOT_FOUND", "Alert 0 was not found."),
                b?.SymbolId, Code(b?.Condition, "Condition"), Code(b?.Type, "Type"), b?.Value ?? 0, b?.Enabled ?? true)));
        app.MapDelete("/api/Alerts/Delete", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.DeleteAlert(S(c), N(b?.AccountId), N(b?.Id))));

        app.MapGet("/api/Mails/All", (HttpContext c) => Results.Json(broker.Mails(S(c))));
        app.MapPost("/api/Mails/Mail", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.ReadMail(S(c), N(b?.MailId))));
        app.MapDelete("/api/Mails/Delete", (HttpContext c, [FromBody] Body? b) => Results.Json(broker.DeleteMail(S(c), N(b?.MailId))));
        app.MapPost("/api/Mails/SendToUsername", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SendToUser(S(c), b?.ToUsername, b?.Subject, b?.Content)));
        app.MapPost("/api/Mails/SendToDepartment", (HttpContext c, [FromBody] Body? b) =>
            Results.Json(broker.SendToDepartment(S(c), N(b?.DepartmentId), b?.Subject, b?.Content)));

        app.MapGet("/api/News/All", () => Results.Json(broker.News(started)));
        app.MapGet("/api/News/All/{id}", (ulong id) =>
        {
            List<object> news = broker.News(started);
            return id >= 1 && id <= (ulong)news.Count
                ? Results.Json(news[(int)id - 1])
                : Results.Json(new { code = "NEWS_NOT_FOUND", message = $"News {id} was not found." }, statusCode: 404);
        });
    }

    /// <summary>
    /// A certificate for 127.0.0.1/localhost made now (no dev certificate needed); its PEM is written
    /// so that a client can trust it (SSL_CERT_FILE).
    /// </summary>
    private static System.Security.Cryptography.X509Certificates.X509Certificate2 SelfSignedCertificate(string pemFile)
    {
        using RSA key = RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(string.IsNullOrWhiteSpace(pemFile) ? Path.Combine(Path.GetTempPath(), "tradingserver-stand-in.pem") : pemFile,
            created.ExportCertificatePem());
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(
            created.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), null);
    }

    // ---------------------------------------------------------------- other outside servers the program reaches

    private static void MapOutsideServices(WebApplication app, ServerSettings settings)
    {
        // The AI chat provider behind the program's CustomProxyBaseUrl (Anthropic messages shape):
        // it answers from the chart context and the question in the request.
        app.MapPost("/v1/messages", async (HttpContext c) =>
        {
            // Only the presence of x-api-key is checked, so any non-blank key passes. The
            // Anthropic API answers 401 authentication_error for a key it does not know, and also
            // requires an anthropic-version header, which this route never reads.
            if (string.IsNullOrWhiteSpace(c.Request.Headers["x-api-key"]))
            {
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is required." } }, statusCode: 401);
            }
            using JsonDocument doc = await JsonDocument.ParseAsync(c.Request.Body);
            JsonElement root = doc.RootElement;
            // A system prompt given as an array of text blocks, which the Anthropic API accepts,
            // is read here as empty.
            string system = root.TryGetProperty("system", out JsonElement sys) && sys.ValueKind == JsonValueKind.String ? sys.GetString()! : "";
            string question = "";
            if (root.TryGetProperty("messages", out JsonElement messages) && messages.ValueKind == JsonValueKind.Array)
            {
                // Only the last user turn is kept, and assistant turns are skipped. The Anthropic
                // API reads the whole conversation.
                foreach (JsonElement m in messages.EnumerateArray())
                {
                    if (m.TryGetProperty("role", out JsonElement role) && role.GetString() == "user" && m.TryGetProperty("content", out JsonElement content))
                        question = content.ValueKind == JsonValueKind.String ? content.GetString()! : content.GetRawText();
                }
            }
            if (question.Length == 0)
            {
                return Results.Json(new { type = "error", error = new { type = "invalid_request_error", message = "messages must hold a user turn." } }, statusCode: 400);
            }
            // The model name is echoed back unchecked. The Anthropic API answers 404
            // not_found_error for a model it does not serve.
            string model = root.TryGetProperty("model", out JsonElement mo) ? mo.GetString() ?? "" : "";
            string text = ChartAnswer(system, question);
            return Results.Json(new
            {
                id = "msg_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), type = "message", role = "assistant",
                model, content = new[] { new { type = "text", text } }, stop_reason = "end_turn",
                usage = new { input_tokens = (system.Length + question.Length) / 4, output_tokens = text.Length / 4 }
            });
        });

        // The update feed (Brand.UpdateFeedUrl): a manifest of the configured version, with one package per platform served here.
        byte[] Package(string platform) => Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"{settings.CompanyName} terminal {settings.Update.Version} ({platform})\"\n");
        string[] platforms = ["win-x64", "win-arm64", "linux-x64", "linux-arm64", "osx-x64", "osx-arm64"];
        app.MapGet("/updates/manifest.json", (HttpContext c) => Results.Json(new
        {
            version = settings.Update.Version,
            releaseDate = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            platforms = platforms.ToDictionary(p => p, p => new
            {
                downloadUrl = $"{c.Request.Scheme}://{c.Request.Host}/updates/download/{p}",
                sha256 = Convert.ToHexString(SHA256.HashData(Package(p))).ToLowerInvariant(),
                fileSize = (long)Package(p).Length,
                installerType = p.StartsWith("win") ? "exe" : p.StartsWith("osx") ? "pkg" : "run",
                notes = (string?)null
            }),
            releaseNotes = settings.Update.ReleaseNotes,
            mandatory = settings.Update.Mandatory,
            minVersion = settings.Update.MinVersion
        }));
        app.MapGet("/updates/download/{platform}", (string platform) => platforms.Contains(platform)
            ? Results.File(Package(platform), "application/octet-stream", $"update-{platform}")
            : Results.NotFound());
    }

    /// <summary>A short reading of the chart context sent in the system prompt (symbol, timeframe, candles).</summary>
    private static string ChartAnswer(string system, string question)
    {
        string Field(string name) => system.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.Ordinal))?[(name.Length + 1)..].Trim() ?? "";
        var closes = new List<(string Time, double High, double Low, double Close)>();
        foreach (string line in system.Split('\n'))
        {
            string[] parts = line.Trim().Split(',');
            if (parts.Length == 5 && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out _)
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double high)
                && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double low)
                && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double close))
            {
                closes.Add((parts[0], high, low, close));
            }
        }
        string symbol = Field("Symbol");
        if (closes.Count == 0)
        {
            return $"(stand-in model) No candles came with the question \"{question}\". Open a chart{(symbol.Length > 0 ? " of " + symbol : "")} and ask again.";
        }
        double first = closes[0].Close, last = closes[^1].Close;
        double change = first != 0 ? (last - first) / first * 100 : 0;
        string trend = change > 0.05 ? "up" : change < -0.05 ? "down" : "sideways";
        return string.Create(CultureInfo.InvariantCulture,
            $"(stand-in model) {symbol} {Field("Timeframe")}: over the {closes.Count} bars supplied the close went from {first} to {last} ({change:+0.00;-0.00}%), so the move is {trend}; " +
            $"range {closes.Min(c => c.Low)} – {closes.Max(c => c.High)}, last bar at {closes[^1].Time}. Your question was: \"{question}\"");
    }
}
