using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Interfaces.Connections;
using BriveTra.Core.Interfaces.Services.Market;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.MarketData.Candles
{
    // Wave 23 -- V1 -> V2 chart-history / last-candles migration.
    //
    // V2 backend serves multi-period bars at:
    //   GET /api/v2/shared/market-data/Bars/search/custom-period/{symbolId}
    //       ?Timeframe=<int>&From=<UTC ISO 8601>&To=<UTC ISO 8601>
    //
    // Fallback strategy: if the V2 call fails (endpoint missing, connection error
    // or any other failure) or yields no result, this service falls back to the V1
    // `/api/Candles/ChartHistory` / `/api/Candles/Last` POST endpoints.
    public sealed class CandleService : ICandleService
    {
        private readonly IRestApiClient _apiClient;
        private readonly FileLogger _logger;

        public CandleService(IRestApiClient apiClient)
        {
            // The logger comes from the shared LogManager, not from the constructor, so only the
            // API client is injected.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LogManager.Instance.GetLogger(nameof(CandleService));
        }

        public async Task<ApiResponse<IEnumerable<Candle>>> GetChartHistoryAsync(
            GetChartHistoryRequest request,
            CancellationToken cancellationToken = default)
        {
            // A null request yields a failed response instead of an exception, so callers always
            // receive an ApiResponse.
            if (request is null)
            {
                _logger.Warning("Chart history request was null.");
                return Fail("Request cannot be null");
            }

            // Wave 23 V2: prefer backend custom-period bars. Transparent fallback to V1 on failure.
            try
            {
                var bars = await FetchCustomPeriodBarsV2Async(
                    request.SymbolId.Value,
                    MapPeriodToTimeframe(request.Period),
                    request.From,
                    request.To,
                    cancellationToken);

                if (bars is not null && bars.Count > 0)
                {
                    _logger.Debug($"V2 chart-history OK. Symbol={request.SymbolId.Value}, Period={request.Period}, Count={bars.Count}");
                    return Ok(bars.Select(b => MapBarDtoToCandle(b, request.SymbolId.Value, request.Period)));
                }
            }
            catch (Exception v2Ex) when (IsV2EndpointMissing(v2Ex))
            {
                // V2 endpoint unavailable (connection failure / 404). Transparent fallback to V1.
                _logger.Warning($"V2 bars endpoint not available, falling back to V1 chart-history. {v2Ex.Message}");
            }
            catch (Exception v2Ex)
            {
                // V2 returned a non-404 error (parse failure, 5xx, etc.). Retry on V1 to keep the chart alive.
                _logger.Warning($"V2 chart-history call failed for symbol {request.SymbolId}, falling back to V1. {v2Ex.Message}");
            }

            try
            {
                _logger.Debug($"Fetching chart history (V1) for symbol {request.SymbolId}.");
                // V1 receives the whole request object as the POST body, including From/To
                // unchanged.
                var response = await _apiClient.PostAsync<GetChartHistoryRequest, IEnumerable<Candle>>(
                    "/api/Candles/ChartHistory",
                    request,
                    cancellationToken);

                // A null V1 body is reported as a failure, not as an empty success.
                if (response is not null)
                {
                    return Ok(response);
                }
                return Fail("Failed to fetch chart history");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching chart history for symbol {request.SymbolId}.", ex);
                // The exception text is passed through to the caller's error message.
                return Fail($"Error fetching chart history: {ex.Message}");
            }
        }

        public async Task<ApiResponse<IEnumerable<Candle>>> GetLastCandlesAsync(
            GetLastCandlesRequest request,
            CancellationToken cancellationToken = default)
        {
            // As in chart history, a null request returns a failure rather than throwing.
            if (request is null)
            {
                _logger.Warning("Last candles request was null.");
                return Fail("Request cannot be null");
            }

            // Wave 23 V2: the V2 custom-period endpoint requires an explicit
            // From/To window, but the caller only supplied a count. Approximate the
            // trailing window as (count * periodMinutes * 3) minutes ending now -- the
            // *3 multiplier absorbs weekend / overnight gaps in forex sessions so we
            // reliably retrieve at least `count` bars. The newest `count` bars are kept.
            try
            {
                var timeframe = MapPeriodToTimeframe(request.Period);
                // The window ends at the current UTC time, and its length depends on both
                // timeframe and count.
                var (windowFrom, windowTo) = ComputeLastCandlesWindow(timeframe, request.NumbersOfCandles);
                var bars = await FetchCustomPeriodBarsV2Async(
                    request.SymbolId.Value,
                    timeframe,
                    windowFrom,
                    windowTo,
                    cancellationToken);

                if (bars is not null && bars.Count > 0)
                {
                    // Sort newest-first so Take keeps the most recent N bars, then sort back to
                    // ascending so the chart receives them oldest-first. For example, with 250
                    // bars and 100 asked, bars 151..250 are returned in time order. A count of 0
                    // or less keeps every bar in the window.
                    var trimmed = bars
                        .OrderByDescending(b => b.DateTime)
                        .Take(request.NumbersOfCandles > 0 ? request.NumbersOfCandles : bars.Count)
                        .OrderBy(b => b.DateTime)
                        .Select(b => MapBarDtoToCandle(b, request.SymbolId.Value, request.Period))
                        .ToList();
                    _logger.Debug(
                        $"V2 last-candles OK. Symbol={request.SymbolId.Value}, Period={request.Period}, " +
                        $"Asked={request.NumbersOfCandles}, Returned={trimmed.Count}");
                    return Ok(trimmed);
                }
            }
            catch (Exception v2Ex) when (IsV2EndpointMissing(v2Ex))
            {
                _logger.Warning($"V2 bars endpoint not available, falling back to V1 last-candles. {v2Ex.Message}");
            }
            catch (Exception v2Ex)
            {
                _logger.Warning($"V2 last-candles call failed for symbol {request.SymbolId}, falling back to V1. {v2Ex.Message}");
            }

            try
            {
                _logger.Debug($"Fetching last candles (V1) for symbol {request.SymbolId}.");
                // V1 receives the count-based request as is; the computed window is used only for
                // V2.
                var response = await _apiClient.PostAsync<GetLastCandlesRequest, IEnumerable<Candle>>(
                    "/api/Candles/Last",
                    request,
                    cancellationToken);

                if (response is not null)
                {
                    return Ok(response);
                }
                return Fail("Failed to fetch last candles");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error fetching last candles for symbol {request.SymbolId}.", ex);
                return Fail($"Error fetching last candles: {ex.Message}");
            }
        }

        // ---- V2 GetBars migration helpers (Wave 23) ----

        /// <summary>
        /// Calls the V2 backend custom-period bars endpoint through
        /// <c>GetWithStatusAsync</c>, which exposes the HTTP status code.
        /// Returns an empty list when HTTP 204 is returned or the body holds no data,
        /// the parsed Data list otherwise, and throws for any other non-success status.
        /// </summary>
        private async Task<IReadOnlyList<CustomPeriodBarsDto>?> FetchCustomPeriodBarsV2Async(
            ulong symbolId,
            EnTimeframe timeframe,
            DateTime from,
            DateTime to,
            CancellationToken cancellationToken)
        {
            // A reversed window is tolerated by swapping the bounds rather than rejecting it, so
            // the endpoint always receives From <= To.
            if (from > to)
            {
                (from, to) = (to, from);
            }

            var endpoint = BuildCustomPeriodEndpoint(symbolId, timeframe, from, to);
            var result = await _apiClient
                .GetWithStatusAsync<CustomPeriodBarsDtoPagedResponse>(endpoint, cancellationToken);

            // 204 is checked before IsSuccessStatusCode because 204 counts as a success code but
            // carries no body to parse; it yields an empty list, not an exception.
            if (result.StatusCode == HttpStatusCode.NoContent)
            {
                return Array.Empty<CustomPeriodBarsDto>();
            }
            // Any other non-2xx status throws. The message contains the numeric code, so a 404
            // text such as "HTTP 404 (NotFound)" matches the "404" test in IsV2EndpointMissing.
            if (!result.IsSuccessStatusCode)
            {
                // Throw so the outer catch can decide whether to fall back to V1
                // (specifically when the inferred cause is a 404 endpoint-not-found).
                throw new InvalidOperationException(
                    $"V2 bars endpoint returned HTTP {(int)result.StatusCode} ({result.StatusCode}). " +
                    $"Endpoint={endpoint}");
            }

            // A missing envelope or a null Data list also becomes an empty list, so this method
            // never returns null; it either returns a list or throws.
            return result.Data?.Data ?? Array.Empty<CustomPeriodBarsDto>();
        }

        private static string BuildCustomPeriodEndpoint(
            ulong symbolId,
            EnTimeframe timeframe,
            DateTime from,
            DateTime to)
        {
            // Invariant culture keeps the ulong id free of culture-specific formatting in the URL
            // path.
            var symbolPath = "/api/v2/shared/market-data/Bars/search/custom-period/{symbolId}"
                .Replace("{symbolId}", symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

            // V2 expects ISO 8601 UTC timestamps, no culture sensitivity in `O` format.
            var fromStr = Uri.EscapeDataString(from.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            // ToUniversalTime treats Unspecified-kind values as local time. The "O" output is
            // escaped because it contains ':' and possibly '+'.
            var toStr = Uri.EscapeDataString(to.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));

            // Timeframe is sent as the enum's integer value.
            return $"{symbolPath}?Timeframe={(int)timeframe}&From={fromStr}&To={toStr}";
        }

        /// <summary>
        /// Maps the legacy chart-period int (1..23) shared by V1 and the UI layer
        /// onto an <see cref="EnTimeframe"/> enum value for the V2 wire format.
        /// The mapping preserves the UI ordering: 1=M1, 2=M5, 3=M15, 4=M30, 5=H1,
        /// 6=H4, 7=D1, 8=W1, 9=MN1, then the remaining minute and hour timeframes
        /// in ascending order.
        /// </summary>
        public static EnTimeframe MapPeriodToTimeframe(int period) =>
            period switch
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

        /// <summary>
        /// V2 bars carry a single timestamp, so OpenTime and CloseTime are both set to it.
        /// TimeFrame keeps the caller's legacy period int rather than the enum, and every bar is
        /// marked complete with no tick count.
        /// </summary>
        private static Candle MapBarDtoToCandle(CustomPeriodBarsDto dto, ulong symbolId, int requestedPeriod) =>
            new Candle
            {
                SymbolId = new SymbolId(symbolId),
                SymbolName = dto.Symbol ?? string.Empty,
                OpenTime = dto.DateTime,
                CloseTime = dto.DateTime,
                TimeFrame = requestedPeriod,
                Open = dto.Open,
                High = dto.High,
                Low = dto.Low,
                Close = dto.Close,
                Volume = dto.Volume,
                TickCount = null,
                IsComplete = true
            };

        /// <summary>
        /// Computes a trailing window (from, to) the V2 GetBars endpoint accepts for the
        /// caller's "give me the most recent N bars" request. The window is sized to
        /// roughly 3 * count * timeframeMinutes so masked gaps (forex Sat–Sun closure,
        /// CFD daily closed window) still yield at least `count` bars after filtering.
        /// </summary>
        private static (DateTime from, DateTime to) ComputeLastCandlesWindow(EnTimeframe tf, int count)
        {
            // A non-positive count still needs a window, so the window is sized as if 200 bars
            // were requested.
            if (count <= 0) { count = 200; }

            var toUtc = DateTime.UtcNow;
            // The cast to long happens before the multiplication. In int, Month (43200 minutes) *
            // 3 would overflow once count exceeds about 16,570.
            var minutes = (long)TimeframeToMinutes(tf) * count * 3;
            // This sets a 30-day window whenever the product is not positive.
            if (minutes <= 0) { minutes = 60L * 24 * 30; } // 30 days floor
            var oldestPossible = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The window is clamped so it never starts before the Unix epoch. For example, H1 with
            // count 100 gives 60 * 100 * 3 = 18,000 minutes, about 12.5 days back from now.
            var maxMinutes = (long)(toUtc - oldestPossible).TotalMinutes;
            DateTime from;
            if (minutes >= maxMinutes)
            {
                from = oldestPossible;
            }
            else
            {
                try
                {
                    // Subtracting past DateTime.MinValue throws ArgumentOutOfRangeException, so
                    // the epoch is used instead.
                    from = toUtc - TimeSpan.FromMinutes(minutes);
                }
                catch (ArgumentOutOfRangeException)
                {
                    from = oldestPossible;
                }
            }
            return (from, toUtc);
        }

        /// <summary>
        /// Month is counted as 30 days here. Unknown values count as 1 minute, which matches the
        /// Minute default in MapPeriodToTimeframe.
        /// </summary>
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
            EnTimeframe.D1 => 60 * 24,
            EnTimeframe.W1 => 60 * 24 * 7,
            EnTimeframe.MN => 60 * 24 * 30,
            _ => 1,
        };

        /// <summary>
        /// Treats connection failures and HTTP 404 from the V2 endpoint as
        /// "backend not yet deployed" — the caller falls back to V1.
        /// </summary>
        private static bool IsV2EndpointMissing(Exception ex)
        {
            // The classification is done on exception type and message text only. Either result
            // leads to the V1 fallback; the two catch blocks differ only in the warning they log.
            if (ex is ConnectionException) { return true; }
            var msg = ex.Message ?? string.Empty;
            return msg.Contains("404", StringComparison.Ordinal)
                || msg.Contains("Not Found", StringComparison.OrdinalIgnoreCase);
        }

        private static ApiResponse<IEnumerable<Candle>> Ok(IEnumerable<Candle> data) => new ApiResponse<IEnumerable<Candle>>
        {
            Success = true,
            Data = data
        };

        /// <summary>
        /// Fail leaves Data unset, so callers should check Success before reading Data.
        /// </summary>
        private static ApiResponse<IEnumerable<Candle>> Fail(string message) => new ApiResponse<IEnumerable<Candle>>
        {
            Success = false,
            Message = message
        };
    }
}
