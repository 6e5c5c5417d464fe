using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GARVARIA.Domain.DTOs;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Network;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Service for handling candle-related API requests.
/// Manages HTTP communication with the Bramevo backend without UI dependencies.
/// </summary>
public class RequestsApiService
{
    /// <summary>
    /// Shared HttpClient configured with a <see cref="KillSwitchHttpHandler"/>.
    /// Pending requests are cancelled when the kill switch fires; <see cref="Reset"/>
    /// replaces the client with a fresh one.
    /// </summary>
    private static HttpClient _httpClient;
    private static readonly object _lock = new();
    private static string _rootBaseUrl;

    static RequestsApiService()
    {
        _httpClient = new HttpClient(new KillSwitchHttpHandler()) { Timeout = TimeSpan.FromSeconds(30) };

        // Abort whatever is still in flight the moment the kill switch fires.
        NetworkKillSwitch.OnEngaged += () =>
        {
            // Runs on the kill switch's thread; the lock keeps it from touching a client that
            // Reset is disposing. Exceptions are swallowed so the kill switch event itself is not
            // disrupted.
            try { lock (_lock) { _httpClient.CancelPendingRequests(); } } catch { }
        };
    }

    /// <summary>
    /// Cancel pending requests and replace the HttpClient with a fresh one.
    /// </summary>
    public static void Reset()
    {
        // The swap happens under the same lock the kill switch handler uses, so the handler never
        // cancels on an already-disposed client.
        lock (_lock)
        {
            try { _httpClient.CancelPendingRequests(); } catch { }
            _httpClient.Dispose();
            // A new client starts with no BaseAddress and no Authorization header. SetBaseUrl and
            // SetAuthorizationToken must be called again after Reset.
            _httpClient = new HttpClient(new KillSwitchHttpHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        }
    }

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Configure the base URL for API requests.
    /// Normalizes trailing slashes so downstream URL joins are predictable.
    /// </summary>
    public static void SetBaseUrl(string baseUrl)
    {
        var normalized = baseUrl.TrimEnd('/');
        // The trailing slash on "api/" is required so relative paths such as "Candles/Last"
        // resolve beneath it instead of replacing the last segment.
        var apiBase = new Uri(normalized + "/api/");
        lock (_lock)
        {
            // HttpClient refuses a new BaseAddress once it has sent a request, so the same address
            // is kept as is and another one gets a fresh client (see Reset).
            if (_httpClient.BaseAddress == apiBase) return;
            Reset();
            _rootBaseUrl = normalized;
            _httpClient.BaseAddress = apiBase;
        }
    }

    /// <summary>
    /// Fetch the last N candles for a given symbol and period.
    /// Only works for authenticated users. Returns up to NumberOfCandles historical bars.
    /// </summary>
    public async Task<(bool Success, string Message, List<CandleDto> Candles, string ErrorCode)> GetLastCandlesAsync(ChartHistoryRequestDto request)
    {
        try
        {
            // Only authenticated users can fetch candles
            if (!HasAuthorizationToken())
            {
                return (false, "User not authenticated", null, "Unauthorized");
            }

            // 1. Preferred path: V2 custom-period bars.
            var v2Result = await TryGetLastCandlesV2Async(request).ConfigureAwait(false);
            // A V2 success with an empty list still falls through to V1, so "success" alone is not
            // enough to stop here.
            if (v2Result.Success && v2Result.Candles is { Count: > 0 })
            {
                return v2Result;
            }

            // 2. Periods 10 and above: report V2's NoData instead of falling back to V1.
            if (request.Period >= 10 && v2Result.ErrorCode == "NoData")
            {
                return v2Result;
            }

            // 3. V1 fallback.
            return await GetLastCandlesV1Async(request).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Network error: {ex.Message}", null, "NetworkError");
        }
        catch (TaskCanceledException)
        {
            return (false, "Request timeout", null, "Timeout");
        }
        catch (Exception ex)
        {
            return (false, $"Unexpected error: {ex.Message}", null, "UnexpectedError");
        }
    }

    /// <summary>
    /// V2 endpoint: <c>GET /api/v2/shared/market-data/Bars/search/custom-period/{symbolId}</c>.
    /// Requests the native timeframe over a computed from/to window.
    /// </summary>
    private async Task<(bool Success, string Message, List<CandleDto> Candles, string ErrorCode)> TryGetLastCandlesV2Async(ChartHistoryRequestDto request)
    {
        var timeframe = MapPeriodToTimeframe(request.Period);
        var (fromUtc, toUtc) = ComputeLastCandlesWindow(timeframe, request.NumbersOfCandles);

        var idSegment = request.SymbolId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var fromEncoded = Uri.EscapeDataString(fromUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        var toEncoded = Uri.EscapeDataString(toUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));

        var relativeUrl = $"/api/v2/shared/market-data/Bars/search/custom-period/{idSegment}?Timeframe={(int)timeframe}&From={fromEncoded}&To={toEncoded}";
        // The V2 path is rooted at the server, not under the "/api/" BaseAddress, so it is joined
        // to the root URL by hand. If SetBaseUrl has not run, this yields a bare relative path,
        // which HttpClient rejects when no BaseAddress is set.
        var absoluteUrl = (_rootBaseUrl ?? string.Empty) + relativeUrl;

        try
        {
            var response = await _httpClient.GetAsync(absoluteUrl).ConfigureAwait(false);

            // 404 means the server lacks the V2 route; it is returned as a failure so the caller
            // can fall back to V1.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (false, "V2 endpoint not available", null, "V2NotFound");
            }

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return (false, "No chart data available", null, "NoData");
            }

            // The body is read before the status check but only parsed on success; error bodies
            // are discarded.
            var jsonContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return (false, $"V2 failed: {response.StatusCode}", null, response.StatusCode.ToString());
            }

            CustomPeriodBarsDtoPagedResponse paged;
            try
            {
                paged = JsonSerializer.Deserialize<CustomPeriodBarsDtoPagedResponse>(jsonContent, _jsonOptions);
            }
            catch (JsonException jsonEx)
            {
                return (false, $"Invalid V2 response: {jsonEx.Message}", null, "JsonError");
            }

            var bars = paged?.Data;
            if (bars == null || bars.Count == 0)
            {
                return (false, "No chart data available", null, "NoData");
            }

            // The window is over-fetched threefold, so only the newest `limit` bars are kept, then
            // put back in ascending time order for the chart. A zero or negative count keeps every
            // returned bar.
            var limit = request.NumbersOfCandles > 0 ? request.NumbersOfCandles : bars.Count;
            var candles = bars
                .OrderByDescending(b => b.DateTime)
                .Take(limit)
                .OrderBy(b => b.DateTime)
                .Select(MapV2BarToCandleDto)
                .ToList();

            return (true, $"Loaded {candles.Count} candles successfully", candles, null);
        }
        catch (HttpRequestException httpEx)
        {
            return (false, $"V2 network error: {httpEx.Message}", null, "NetworkError");
        }
        catch (TaskCanceledException)
        {
            return (false, "V2 timeout", null, "Timeout");
        }
    }

    /// <summary>
    /// V1 endpoint: POST <c>Candles/Last</c>.
    /// </summary>
    private async Task<(bool Success, string Message, List<CandleDto> Candles, string ErrorCode)> GetLastCandlesV1Async(ChartHistoryRequestDto request)
    {
        var json = JsonSerializer.Serialize(request, _jsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync("Candles/Last", content).ConfigureAwait(false);
        var jsonContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return (false, $"Failed to load candles: {response.StatusCode}", null, response.StatusCode.ToString());
        }

        try
        {
            var candles = JsonSerializer.Deserialize<List<CandleDto>>(jsonContent, _jsonOptions);
            if (candles != null && candles.Count > 0)
            {
                return (true, $"Loaded {candles.Count} candles successfully", candles, null);
            }

            return (false, "No chart data available", null, "NoData");
        }
        catch (JsonException jsonEx)
        {
            return (false, $"Invalid response format: {jsonEx.Message}", null, "JsonError");
        }
    }

    /// <summary>
    /// Map the desktop period index (1..23) to a backend timeframe enum value.
    /// Indices 1..9 are the standard timeframes, 10..23 the custom ones.
    /// </summary>
    private static EnTimeframe MapPeriodToTimeframe(int period) => period switch
    {
        1 => EnTimeframe.M1,
        2 => EnTimeframe.M5,
        3 => EnTimeframe.M15,
        4 => EnTimeframe.M30,
        5 => EnTimeframe.H1,
        6 => EnTimeframe.H4,
        7 => EnTimeframe.D1,
        8 => EnTimeframe.W1,
        9 => EnTimeframe.MN,
        10 => EnTimeframe.M2,
        11 => EnTimeframe.M3,
        12 => EnTimeframe.M4,
        13 => EnTimeframe.M6,
        14 => EnTimeframe.M10,
        15 => EnTimeframe.M12,
        16 => EnTimeframe.M20,
        17 => EnTimeframe.H2,
        18 => EnTimeframe.H3,
        19 => EnTimeframe.H6,
        20 => EnTimeframe.H8,
        21 => EnTimeframe.H12,
        22 => EnTimeframe.H15,
        23 => EnTimeframe.H20,
        _ => EnTimeframe.M1
    };

    private static int TimeframeToMinutes(EnTimeframe tf) => tf switch
    {
        EnTimeframe.M1 => 1,
        EnTimeframe.M2 => 2,
        EnTimeframe.M3 => 3,
        EnTimeframe.M4 => 4,
        EnTimeframe.M5 => 5,
        EnTimeframe.M6 => 6,
        EnTimeframe.M10 => 10,
        EnTimeframe.M12 => 12,
        EnTimeframe.M15 => 15,
        EnTimeframe.M20 => 20,
        EnTimeframe.M30 => 30,
        EnTimeframe.H1 => 60,
        EnTimeframe.H2 => 120,
        EnTimeframe.H3 => 180,
        EnTimeframe.H4 => 240,
        EnTimeframe.H6 => 360,
        EnTimeframe.H8 => 480,
        EnTimeframe.H12 => 720,
        EnTimeframe.H15 => 900,
        EnTimeframe.H20 => 1200,
        EnTimeframe.D1 => 1440,
        EnTimeframe.W1 => 10080,
        EnTimeframe.MN => 43200,
        _ => 1
    };

    /// <summary>
    /// Compute a from/to window that, given the timeframe and desired bar count, asks the
    /// broker for enough history to satisfy the request. The 3× multiplier leaves room
    /// for market closures.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) ComputeLastCandlesWindow(EnTimeframe tf, int count)
    {
        // Zero or a negative count means "no explicit count"; the window is then sized for 500
        // bars.
        if (count <= 0) count = 500;

        var toUtc = DateTime.UtcNow;
        // Widened to long before multiplying so large counts cannot overflow int. Example: H1 with
        // 500 candles asks for 60 * 500 * 3 = 90,000 minutes, about 62.5 days.
        var bufferMinutes = (long)TimeframeToMinutes(tf) * count * 3;
        // Only reachable if the product is not positive, since count is already forced above zero;
        // the fallback window is then 43,200 minutes.
        if (bufferMinutes <= 0) bufferMinutes = 60L * 24 * 30;        // floor: 30 days

        // Clamp against the 1970 epoch so extreme values can't overflow subtraction.
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime fromUtc;
        var maxBufferMinutes = (long)(toUtc - epoch).TotalMinutes;
        // A window reaching past 1970 would be clamped anyway, so it is cut to the epoch before
        // TimeSpan.FromMinutes can throw on a huge value.
        if (bufferMinutes >= maxBufferMinutes)
        {
            fromUtc = epoch;
        }
        else
        {
            try { fromUtc = toUtc - TimeSpan.FromMinutes(bufferMinutes); }
            catch (ArgumentOutOfRangeException) { fromUtc = epoch; }
        }

        return (fromUtc, toUtc);
    }

    private static CandleDto MapV2BarToCandleDto(CustomPeriodBarsDto bar) => new()
    {
        SymbolId = new SymbolId(bar.SymbolId),
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = bar.Volume,
        DateTimeString = bar.DateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        Time = new DateTimeOffset(DateTime.SpecifyKind(bar.DateTime, DateTimeKind.Utc)).ToUnixTimeSeconds()
    };

    /// <summary>
    /// Set the JWT Bearer token for authenticated requests.
    /// </summary>
    public static void SetAuthorizationToken(string token)
    {
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Fetch per-client general parameters from the Core API.
    /// Returns null when not authenticated or on any failure. Endpoint:
    /// <c>POST Clients/GeneralParameters</c> with body <c>{ "ClientId": N }</c>.
    /// </summary>
    public static async Task<GeneralParameters?> FetchGeneralParametersAsync(
        ClientId clientId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!HasAuthorizationToken()) return null;

            using var response = await _httpClient
                .PostAsJsonAsync("Clients/GeneralParameters", new { ClientId = clientId }, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // This uses the project's own serializer, not _jsonOptions, so the parsing rules may
            // differ from the candle calls.
            return BriveTra.Infrastructure.Serialization.JsonSerializer.Instance.Deserialize<GeneralParameters>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Clear the JWT Bearer token (for logout).
    /// </summary>
    public static void ClearAuthorizationToken()
    {
        _httpClient.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Check if authorization token is set.
    /// </summary>
    public static bool HasAuthorizationToken()
    {
        // Authentication is judged only by the header being present, not by whether the token is
        // still valid.
        return _httpClient.DefaultRequestHeaders.Authorization != null;
    }
}
