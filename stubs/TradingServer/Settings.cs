// Settings of the trading-server stand-in (appsettings.json) and the JSON conventions it speaks.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradingServer;

public sealed class ServerSettings
{
    public string Url { get; set; } = "http://127.0.0.1:5080";
    /// <summary>
    /// An extra https address on 127.0.0.1 for a client that insists on TLS (the program's AI proxy
    /// setting takes https only); used by `dotnet run` (Program), empty = none. Its self-signed
    /// certificate is made at start and written as PEM to TlsCertificateFile (default: the temp
    /// folder's tradingserver-stand-in.pem), for the client's SSL_CERT_FILE.
    /// </summary>
    public string TlsUrl { get; set; } = "";
    public string TlsCertificateFile { get; set; } = "";
    public string CompanyName { get; set; } = "Stand-in Broker";
    public string ServerGmtOffset { get; set; } = "00:00:00";
    public int TokenMinutes { get; set; } = 120;
    public int RefreshTokenDays { get; set; } = 7;
    public int TickIntervalMs { get; set; } = 500;
    /// <summary>Most candles one request gets (the newest ones of its window).</summary>
    public int MaxBarsPerRequest { get; set; } = 5000;
    public double DemoDeposit { get; set; } = 10000;
    public int DecimalPlacesForAmountFormatting { get; set; } = 2;
    public GeneralSettings General { get; set; } = new();
    public List<ClientSettings> Clients { get; set; } = new();
    public List<GroupSettings> Groups { get; set; } = new();
    public List<SymbolSettings> Symbols { get; set; } = new();
    public List<DepartmentSettings> Departments { get; set; } = new();
    public List<NewsSettings> News { get; set; } = new();
    public List<MailSettings> Mails { get; set; } = new();
    public UpdateSettings Update { get; set; } = new();

    /// <summary>Reads the settings file; without a file, the copy built into the assembly.</summary>
    public static ServerSettings Load(string? file)
    {
        using Stream stream = file != null
            ? File.OpenRead(file)
            : typeof(ServerSettings).Assembly.GetManifestResourceStream("TradingServer.appsettings.json")
              ?? throw new InvalidOperationException("Built-in settings are missing.");
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        return JsonSerializer.Deserialize<ServerSettings>(stream, options) ?? new ServerSettings();
    }
}

public sealed class GeneralSettings
{
    public string GmtOffset { get; set; } = "00:00:00";
    public double MarginCallPoint { get; set; } = 100;
    public double MinimumLiquidationPoint { get; set; } = 50;
    public double MaximumLiquidationPoint { get; set; } = 30;
    public int MinimumLiquidationType { get; set; } = 1;
    public bool AutoLiquidation { get; set; }
}

public sealed class ClientSettings
{
    public ulong Id { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Address { get; set; } = "";
    public List<AccountSettings> Accounts { get; set; } = new();
}

public sealed class AccountSettings
{
    public ulong Id { get; set; }
    public double Balance { get; set; }
    public double Credit { get; set; }
    public bool Demo { get; set; }
    public int TradingType { get; set; } = 1;
}

public sealed class GroupSettings
{
    public ulong Id { get; set; }
    public ulong? ParentId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Symbols of a closed group can't be traded (tradeStatus Close).</summary>
    public bool Closed { get; set; }
}

public sealed class SymbolSettings
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ulong GroupId { get; set; }
    public string Color { get; set; } = "#FFFFFF";
    public int Digits { get; set; } = 5;
    public double ContractSize { get; set; } = 100000;
    public double MinVolume { get; set; } = 0.01;
    public double MaxVolume { get; set; } = 100;
    public double VolumeStep { get; set; } = 0.01;
    /// <summary>Start bid price; the past series and the live walk revolve around it.</summary>
    public double Price { get; set; }
    /// <summary>Relative standard deviation of the price per minute.</summary>
    public double Volatility { get; set; } = 0.0002;
    public int SpreadPoints { get; set; } = 20;
    /// <summary>Symbol whose price converts this symbol's profit and margin to the account currency (0 = none).</summary>
    public ulong ReferenceSymbolId { get; set; }
    /// <summary>1 multiply by the reference price, -1 divide by it.</summary>
    public int ReferenceCalculation { get; set; } = 1;
    /// <summary>0 value per lot, 1 percentage of the notional.</summary>
    public int InitialMarginType { get; set; } = 1;
    public double InitialMargin { get; set; } = 1;
    /// <summary>0 none, 1 percent of turnover, 2 per lot, 3 per trade; charged on open and on close.</summary>
    public int CommissionType { get; set; }
    public double CommissionValue { get; set; }
    /// <summary>0 buy and sell, 1 buy only.</summary>
    public int TradeMode { get; set; }
}

public sealed class DepartmentSettings
{
    public ulong Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class NewsSettings
{
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
    public string Provider { get; set; } = "";
    public int MinutesAgo { get; set; }
}

public sealed class MailSettings
{
    public string To { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class UpdateSettings
{
    public string Version { get; set; } = "1.0.0";
    public string MinVersion { get; set; } = "1.0.0";
    public bool Mandatory { get; set; }
    public List<string> ReleaseNotes { get; set; } = new();
}

/// <summary>A rejection the client parses: <c>{ "code", "message" }</c> with a non-2xx status.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class Json
{
    /// <summary>camelCase out; in, any case, numbers as strings and enum names or numbers.</summary>
    public static void Configure(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        o.PropertyNameCaseInsensitive = true;
        o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        o.Converters.Add(new JsonStringEnumConverter());
        o.Converters.Add(new UtcDateTimeConverter());
    }

    public static readonly JsonSerializerOptions Options = Create();

    private static JsonSerializerOptions Create()
    {
        var o = new JsonSerializerOptions();
        Configure(o);
        return o;
    }

    public static string Serialize(object value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Dates go out as UTC ISO 8601 with a Z; dates without an offset read as UTC.</summary>
    private sealed class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(DateTime.SpecifyKind(value, DateTimeKind.Utc)
                .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }
}
