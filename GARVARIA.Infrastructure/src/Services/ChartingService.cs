using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.DTOs;
using System.Diagnostics;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// High-level service that orchestrates chart data loading across cache and network.
/// Implements Memory → Disk → Network hierarchical fallback strategy.
/// </summary>
public class ChartingService
{
    // Unified initial view size for all timeframes (last 100 candles).
    private const int DEFAULT_INITIAL_CANDLES = 100;

    // First time loading a symbol/timeframe pair: fetch a deep historical window once.
    private const int FIRST_TIME_FULL_HISTORY_CANDLES = 1000000;

    // Scroll-back batch size.
    private const int SCROLL_LOAD_BATCH_SIZE = 100;

    private readonly GARVARIA.Application.Services.IndicatorService _indicatorService;
    private readonly CandleCacheService _candleCache;
    private readonly IndicatorCacheService _indicatorCache;
    private readonly RequestsApiService _apiService;

    public ChartingService(
        CandleCacheService candleCache,
        IndicatorCacheService indicatorCache,
        RequestsApiService apiService,
        GARVARIA.Application.Services.IndicatorService indicatorService)
    {
        _candleCache = candleCache;
        _indicatorCache = indicatorCache;
        _apiService = apiService;
        _indicatorService = indicatorService;
    }

    /// <summary>
    /// Fired when a background refresh (server delta-sync) has produced fresh candles.
    /// </summary>
    public event Action<SymbolId, int, List<OHLCData>>? CandlesRefreshed;

    /// <summary>
    /// Fired on the initial-load paths so the UI can, after the data
    /// finishes landing on disk, persist a clean view scroll metadata (Start/End indices)
    /// anchored on what the user just loaded.
    /// </summary>
    public event Action<SymbolId, int, int>? InitialLoadCompleted;

    /// <summary>
    /// Filters candles whose OHLC values are wildly inconsistent with the
    /// most recent persisted candle for the same (symbol, period). This is
    /// the outermost defence against a server-side cross-scale contamination
    /// bug leaking through to disk: even if a new row that should never have
    /// been accepted makes it through an insert path, it will never be
    /// <i>written</i> here.
    ///
    /// The threshold is intentionally generous (0.5x .. 2.0x of the last
    /// known close). A genuine gap-up/gap-down move on the same symbol stays
    /// comfortably inside that band; contaminated rows from the server carry
    /// a pip value 10^N away from the user's symbol and trip this immediately.
    /// </summary>
    private List<OHLCData> RejectCrossScaleOutliers(SymbolId symbolId, int period, List<OHLCData> incoming)
    {
        // A null list comes back as an empty list, so callers can always read Count.
        if (incoming == null || incoming.Count == 0) return incoming ?? new List<OHLCData>();

        // Zero means "no anchor". Both a failed cache read and a non-positive last close leave it
        // at zero, and then filtering is skipped.
        double lastKnownClose = 0;
        try
        {
            if (_candleCache.HasPersistedCache(symbolId, period))
            {
                // This blocks on the async load because the method is synchronous. It runs on
                // whatever thread called it.
                var lastList = _candleCache.LoadLastCandlesAsync(symbolId, period, 1).GetAwaiter().GetResult();
                if (lastList.Count > 0 && lastList[^1].Close > 0)
                    lastKnownClose = lastList[^1].Close;
            }
        }
        catch { lastKnownClose = 0; }

        // If we have no anchor, don't filter — whatever came back gets accepted.
        if (lastKnownClose <= 0) return incoming;

        // 0.5× to 2× is wide enough for real weekend gaps and flash-crash moves,
        // but strictly orders-of-magnitude off for cross-scale contamination
        // (which is always ≥ 100× of truth because pip multipliers step by 10^(digitDiff)).
        double lowGuard = lastKnownClose * 0.5;
        // Example: with a last close of 1.2000 the band is 0.6000 to 2.4000. A row carrying 120.00
        // falls outside it and is dropped.
        double highGuard = lastKnownClose * 2.0;

        var filtered = new List<OHLCData>(incoming.Count);
        int dropped = 0;
        for (int i = 0; i < incoming.Count; i++)
        {
            var c = incoming[i];
            // A candle is dropped if any price is non-finite or non-positive, if High is below
            // Low, or if any of its four prices leaves the band. It is not clipped.
            if (!double.IsFinite(c.Open) || !double.IsFinite(c.High) || !double.IsFinite(c.Low) || !double.IsFinite(c.Close)
                || c.Open <= 0 || c.High <= 0 || c.Low <= 0 || c.Close <= 0
                || c.High < c.Low
                || c.Open < lowGuard || c.Open > highGuard
                || c.High < lowGuard || c.High > highGuard
                || c.Low < lowGuard || c.Low > highGuard
                || c.Close < lowGuard || c.Close > highGuard)
            {
                // The dropped count is tallied but not reported anywhere.
                dropped++;
                continue;
            }
            filtered.Add(c);
        }
        return filtered;
    }
    
    /// <summary>
    /// Load initial chart data with hierarchical fallback:
    /// 1. Try disk cache first (top up the gap since the last cached candle, then read from cache)
    /// 2. Fall back to server request
    /// 3. Cache the server response for future loads
    ///
    /// The disk cache is the source of truth once a symbol/timeframe pair has
    /// been seen before. The returned view holds up to
    /// <see cref="DEFAULT_INITIAL_CANDLES"/> candles unless another count is requested.
    /// </summary>
    public async Task<ChartDataResult> LoadInitialChartAsync(SymbolId symbolId, int period, int numberOfCandles = DEFAULT_INITIAL_CANDLES)
    {
        var totalSw = Stopwatch.StartNew();
        
        try
        {
            int missingCandles = 0;

            // Step 1: Normal candles strategy (fast path).
            // - If we already have persisted cache, always try to close ONLY the gap from
            //   the last cached timestamp up to now (plus 5 candles of overlap), then read the latest
            //   rows from cache. This keeps non-M1 timeframes fast while still top-up fresh.
            // - First-time full-history download happens when we still do not have persisted
            //   cache for this symbol/timeframe pair.
            if (_candleCache.HasPersistedCache(symbolId, period))
            {
                var lastCachedTime = _candleCache.GetLastCandleTime(symbolId, period);
                // The count is measured from the last cached candle to UtcNow, so it is 0 when the
                // cache is current or its last time lies in the future.
                missingCandles = ComputeMissingCandleCount(lastCachedTime, period);

                if (missingCandles >= 1)
                {
                    // Request the gap plus 5 candles of overlap so the last cached bar, which may
                    // have been partial, is rewritten. The clamp keeps the request between 6 and
                    // 5000, e.g. a 3-bar gap asks for 8 and a 20000-bar gap asks for 5000.
                    int requestCount = Math.Clamp(missingCandles + 5, 6, 5000);
                    var gapSw = Stopwatch.StartNew();
                    var serverCandles = await FetchCandlesFromServerAsync(symbolId, period, requestCount).ConfigureAwait(false);
                    gapSw.Stop();
                    if (serverCandles.Count > 0)
                    {
                        // Gap-fill rows are checked against the last persisted close before
                        // saving, so a contaminated response never reaches disk on this path.
                        var valid = RejectCrossScaleOutliers(symbolId, period, serverCandles);
                        if (valid.Count > 0)
                            await _candleCache.SaveCandlesAsync(symbolId, period, valid).ConfigureAwait(false);
                    }
                }

                var cacheSw = Stopwatch.StartNew();
                // The view is read from cache after the gap fill, so the rows just saved are
                // already included.
                var visibleCached = await _candleCache.LoadLastCandlesAsync(symbolId, period, numberOfCandles).ConfigureAwait(false);
                cacheSw.Stop();

                // small gap fill fast-path: if missing  less than 2, send delta sync background work
                if (missingCandles < 2)
                {
                    // When the gap is 0 or 1, a background fetch of the last 6 bars runs without
                    // being awaited. Its result arrives through CandlesRefreshed rather than
                    // through this return value.
                    _ = Task.Run(() => DeltaSyncLatestAsync(symbolId, period));
                }

                totalSw.Stop();
                RaiseInitialLoadCompleted(symbolId, period, visibleCached.Count);
                return new ChartDataResult
                {
                    Success = true,
                    Candles = visibleCached,
                    Source = missingCandles >= 2 ? "Cache+GapFill" : "Cache",
                    CanScrollBack = true
                };
            }

            // Step 2: First-time full-history path (no cache yet).
            var serverSw = Stopwatch.StartNew();
            // First-time rows are saved without the outlier filter. With no persisted cache yet
            // there is no anchor close, so the filter would pass everything anyway.
            var candles = await FetchCandlesFromServerAsync(symbolId, period, FIRST_TIME_FULL_HISTORY_CANDLES);
            serverSw.Stop();
            
            if (candles.Count > 0)
            {
                await _candleCache.SaveCandlesAsync(symbolId, period, candles);
                
                // Return only the requested number of candles
                var resultCandles = candles.Count > numberOfCandles 
                    ? candles.GetRange(candles.Count - numberOfCandles, numberOfCandles)
                    : candles;

                totalSw.Stop();
                RaiseInitialLoadCompleted(symbolId, period, resultCandles.Count);
                return new ChartDataResult
                {
                    Success = true,
                    Candles = resultCandles,
                    Source = "Server",
                    CanScrollBack = true
                };
            }
            
            // No data available
            totalSw.Stop();
            return new ChartDataResult
            {
                Success = false,
                Candles = new List<OHLCData>(),
                Source = "None",
                Message = "No data available"
            };
        }
        catch (Exception ex)
        {
            totalSw.Stop();
            
            // Show a desktop notification
            try 
            {
                // This shells out to notify-send, which works only where that command exists. Any
                // failure to start it is swallowed so the error result is still returned.
                var notifyInfo = new ProcessStartInfo("notify-send") { Arguments = $"\"Charting Error\" \"No data available\"", UseShellExecute = false, CreateNoWindow = true };
                Process.Start(notifyInfo)?.Dispose();
            }
            catch { }

            return new ChartDataResult { Success = false, Candles = new List<OHLCData>(), Source = "Error", Message = ex.Message };
        }
    }
    
    /// <summary>
    /// Load chart data for a specific time range with cache check
    /// </summary>
    public async Task<ChartDataResult> LoadChartByRangeAsync(
        SymbolId symbolId,
        int period,
        DateTime from,
        DateTime to)
    {
        try
        {
            // Step 1: Check cache for the requested range
            var cachedCandles = await _candleCache.LoadCandlesAsync(symbolId, period, from, to);
            
            // Any non-empty cache hit is returned as-is, even if it covers only part of the range.
            if (cachedCandles.Count > 0)
            {
                return new ChartDataResult
                {
                    Success = true,
                    Candles = cachedCandles,
                    Source = "Cache",
                    CanScrollBack = true
                };
            }
            
            // Step 2: Request from server
            int requestedCount = (int)((to - from).TotalMinutes / PeriodToMinutes(period)) + 10;
            var serverCandles = await FetchCandlesFromServerAsync(symbolId, period, Math.Max(requestedCount, 100));
            
            // Filter to requested range
            var filteredCandles = serverCandles.Where(c => c.Time >= from && c.Time <= to).ToList();
            
            if (filteredCandles.Count > 0)
            {
                await _candleCache.SaveCandlesAsync(symbolId, period, filteredCandles);
                
                return new ChartDataResult
                {
                    Success = true,
                    Candles = filteredCandles,
                    Source = "Server",
                    CanScrollBack = true
                };
            }
            
            return new ChartDataResult
            {
                Success = false,
                Candles = new List<OHLCData>(),
                Source = "None",
                Message = "No data available for range"
            };
        }
        catch (Exception ex)
        {
            return new ChartDataResult { Success = false, Candles = new List<OHLCData>(), Source = "Error", Message = ex.Message };
        }
    }
    
    /// <summary>
    /// Load more candles when scrolling back (historical data)
    /// </summary>
    public async Task<ChartDataResult> LoadMoreCandlesAsync(
        SymbolId symbolId,
        int period,
        DateTime beforeTime,
        int count = SCROLL_LOAD_BATCH_SIZE)
    {
        var totalSw = Stopwatch.StartNew();
        
        try
        {
            // Step 1: Try to load from cache first (fastest path)
            var cachedCandles = await _candleCache.LoadCandlesBeforeAsync(symbolId, period, beforeTime, count);
            // A full batch from cache avoids the network entirely. A short batch falls through to
            // the server but is kept as the fallback for step 3.
            if (cachedCandles.Count >= count)
            {
                totalSw.Stop();
                return new ChartDataResult
                {
                    Success = true,
                    Candles = cachedCandles,
                    Source = "Cache",
                    CanScrollBack = true
                };
            }
            
            // Step 2: Request more data from server - calculate number to request
            int existingCandleCount = await _candleCache.GetCandleCountAsync(symbolId, period);
            // The server serves only the latest N bars, so reaching further back means asking for
            // everything already cached plus one more batch.
            int requestCount = existingCandleCount + count;
            
            var serverSw = Stopwatch.StartNew();
            var serverCandles = await FetchCandlesFromServerAsync(symbolId, period, requestCount);
            serverSw.Stop();
            
            // Only a response longer than the cache can contain older bars. An equal or shorter
            // response skips saving, and the partial cache is returned instead.
            if (serverCandles.Count > existingCandleCount)
            {
                await _candleCache.SaveCandlesAsync(symbolId, period, serverCandles);
                
                // Get the newly added older candles
                var olderCandles = serverCandles
                    .Where(c => c.Time < beforeTime)
                    .OrderByDescending(c => c.Time)
                    .Take(count)
                    .OrderBy(c => c.Time)
                    .ToList();
                
                if (olderCandles.Count > 0)
                {
                    totalSw.Stop();
                    return new ChartDataResult
                    {
                        Success = true,
                        Candles = olderCandles,
                        Source = "Server",
                        CanScrollBack = olderCandles.Count >= count
                    };
                }
            }
            
            // Step 3: If cache had partial data, return it
            if (cachedCandles.Count > 0)
            {
                totalSw.Stop();
                return new ChartDataResult
                {
                    Success = true,
                    Candles = cachedCandles,
                    Source = "Cache (partial)",
                    CanScrollBack = false
                };
            }
            
            // No more data available
            totalSw.Stop();
            return new ChartDataResult
            {
                Success = false,
                Candles = new List<OHLCData>(),
                Source = "None",
                Message = "No more historical data available",
                CanScrollBack = false
            };
        }
        catch (Exception ex)
        {
            totalSw.Stop();
            return new ChartDataResult
            {
                Success = false,
                Candles = new List<OHLCData>(),
                Source = "Error",
                Message = ex.Message,
                CanScrollBack = false
            };
        }
    }
    
    /// <summary>
    /// Update a single candle (for real-time updates)
    /// </summary>
    public async Task UpdateCandleAsync(SymbolId symbolId, int period, OHLCData candle)
    {
        try
        {
            var cachedCandles = await _candleCache.LoadCandlesAsync(symbolId, period);
            
            var existingIndex = cachedCandles.FindIndex(c => c.Time == candle.Time);
            if (existingIndex >= 0)
            {
                cachedCandles[existingIndex] = candle;
            }
            else
            {
                cachedCandles.Add(candle);
                cachedCandles = cachedCandles.OrderBy(c => c.Time).ToList();
            }
            
            // Only the single candle is saved; the merged, sorted list built above is not
            // persisted. Exceptions are swallowed, so a failed update leaves the cache unchanged
            // with no signal to the caller.
            await _candleCache.SaveCandlesAsync(symbolId, period, new List<OHLCData> { candle });
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Calculate indicator with cache check
    /// </summary>
    public async Task<IndicatorResult> CalculateIndicatorAsync(
        SymbolId symbolId,
        int period,
        IndicatorInstance indicator,
        List<OHLCData> candles)
    {
        var totalSw = Stopwatch.StartNew();
        
        try
        {
            // Step 1: Get the calculator and check if it's an enhanced calculator
            var calculator = _indicatorService.GetCalculator(indicator.Type);
            
            if (calculator is GARVARIA.Domain.Models.Indicators.IIndicatorCalculatorEnhanced enhancedCalculator)
            {
                // Use enhanced calculation with state caching
                
                // Load state from cache
                var cachedState = await _indicatorCache.LoadIndicatorStateAsync(symbolId, period, indicator);
                
                // Check for perfect cache hit
                if (cachedState != null && cachedState.CandleCount == candles.Count && cachedState.LastCandleTime == candles.Last().Time)
                {
                    // Populate results from cache
                    if (cachedState.CachedResults.ContainsKey("__Values"))
                    {
                        indicator.Values = cachedState.CachedResults["__Values"];
                    }
                    
                    // Data snapshots
                    indicator.Series.Clear();
                    foreach (var kv in cachedState.CachedResults.Where(kv => kv.Key != "__Values"))
                    {
                        indicator.Series[kv.Key] = kv.Value;
                    }
                    
                    totalSw.Stop();
                    return new IndicatorResult { Success = true, Indicator = indicator, Source = "Cache (Perfect Hit)" };
                }
                
                // Calculate incrementally or fully
                var calcSw = Stopwatch.StartNew();
                // The calculator decides between an incremental and a full run from cachedState.
                // The label computed below asks the same question again only for reporting.
                var result = enhancedCalculator.CalculateIncremental(candles, indicator, cachedState, out var newState);
                calcSw.Stop();
                
                // Update indicator values
                indicator.Values = result;
                
                // Determine if this was incremental
                var calculationType = cachedState != null && enhancedCalculator.CanCalculateIncrementally(candles, cachedState)
                    ? "Incremental"
                    : "Full";
                
                // Save updated state to cache
                await _indicatorCache.SaveIndicatorAsync(symbolId, period, indicator, newState.StateData, newState.CandleCount, newState.LastCandleTime);
                
                totalSw.Stop();
                return new IndicatorResult
                {
                    Success = true,
                    Indicator = indicator,
                    Source = calculationType + " Calculation"
                };
            }
            else
            {
                // Fall back to legacy calculation for indicators that don't support state caching
                
                // Check cache for existing indicator data
                var cachedIndicator = await _indicatorCache.LoadIndicatorAsync(symbolId, period, indicator);
                if (cachedIndicator != null && cachedIndicator.Count > 0)
                {
                    // The cached length is taken from whichever entry the dictionary enumerates
                    // first, not specifically from "__Values". A count match is the only freshness
                    // test here, since no timestamp is compared.
                    var lastValue = cachedIndicator.Values.FirstOrDefault();
                    int cachedCandleCount = 0;
                    if (lastValue is List<(DateTime, double?)> list)
                    {
                        cachedCandleCount = list.Count;
                    }

                if (cachedCandleCount == candles.Count)
                {
                    // Populate indicator.Values from the "__Values" cache entry
                    if (cachedIndicator.ContainsKey("__Values"))
                    {
                        indicator.Values = cachedIndicator["__Values"] as List<(DateTime, double?)> ?? new List<(DateTime, double?)>();
                    }
                    
                    // Clear and repopulate the indicator's internal series dictionary
                    indicator.Series.Clear();
                    foreach (var kv in cachedIndicator.Where(kv => kv.Key != "__Values"))
                    {
                        if (kv.Value is List<(DateTime, double?)> series)
                        {
                            indicator.Series[kv.Key] = series;
                        }
                    }
                    
                    totalSw.Stop();
                    return new IndicatorResult
                    {
                        Success = true,
                        Indicator = indicator,
                        Source = "Cache (Legacy)"
                    };
                }
                }
                
                // Calculate using legacy method
                var calcSw = Stopwatch.StartNew();
                _indicatorService.CalculateIndicator(indicator, candles);
                calcSw.Stop();
                
                // Save to cache (legacy format)
                await _indicatorCache.SaveIndicatorAsync(symbolId, period, indicator, null, candles.Count, candles.Last().Time);
                
                totalSw.Stop();
                return new IndicatorResult
                {
                    Success = true,
                    Indicator = indicator,
                    Source = "Legacy Calculation"
                };
            }
        }
        catch (Exception ex)
        {
            totalSw.Stop();
            return new IndicatorResult { Success = false, Indicator = indicator, Source = "Error", Message = ex.Message };
        }
    }
    
    /// <summary>
    /// Batch calculate indicators
    /// </summary>
    public async Task RecalculateIndicatorsAsync(
        SymbolId symbolId,
        int period,
        List<IndicatorInstance> indicators,
        List<OHLCData> candles)
    {
        // Indicators are calculated one after another. Each swallows its own errors into its
        // result, and those results are discarded here.
        foreach (var indicator in indicators)
        {
            await CalculateIndicatorAsync(symbolId, period, indicator, candles);
        }
    }
    
    /// <summary>
    /// Compute how many candles of the requested timeframe are "missing" between
    /// the last cached candle and now. Used to size the gap-fill request.
    /// </summary>
    private static int ComputeMissingCandleCount(DateTime? lastCachedTime, int period)
    {
        // A null last time yields 0, which leads the caller to the cache-only path plus the
        // background delta sync.
        if (lastCachedTime == null) return 0;
        // Compute candle period in minutes without referencing Core.Models.Timeframe methods
        int candleMinutes = period switch
        {
            1 => 1,
            2 => 5,
            3 => 15,
            4 => 30,
            5 => 60,
            6 => 240,
            7 => 1440,
            8 => 10080,
            9 => 43200,
            10 => 2,
            11 => 3,
            12 => 4,
            13 => 6,
            14 => 10,
            15 => 12,
            16 => 20,
            17 => 120,
            18 => 180,
            19 => 360,
            20 => 480,
            21 => 720,
            22 => 900,
            23 => 1200,
            _ => 1
        };
        var ageMinutes = (DateTime.UtcNow - lastCachedTime.Value).TotalMinutes;
        if (ageMinutes <= 0) return 0;
        var computed = (int)(ageMinutes / candleMinutes);
        if (computed <= 0) return 0;
        return computed;
    }

    /// <summary>
    /// Candle period in minutes for a timeframe code, matching ComputeMissingCandleCount.
    /// </summary>
    internal static int PeriodToMinutes(int period)
    {
        return period switch
        {
            1 => 1,
            2 => 5,
            3 => 15,
            4 => 30,
            5 => 60,
            6 => 240,
            7 => 1440,
            8 => 10080,
            9 => 43200,
            10 => 2,
            11 => 3,
            12 => 4,
            13 => 6,
            14 => 10,
            15 => 12,
            16 => 20,
            17 => 120,
            18 => 180,
            19 => 360,
            20 => 480,
            21 => 720,
            22 => 900,
            23 => 1200,
            _ => 1
        };
    }


    /// <summary>
    /// Fetch candles from server
    /// </summary>
    private async Task<List<OHLCData>> FetchCandlesFromServerAsync(SymbolId symbolId, int period, int numberOfCandles)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Without an authenticated user id the fetch returns an empty list instead of
            // throwing, so callers treat it the same as "no data".
            var auth = AuthenticationService.Instance;
            if (!auth.IsAuthenticated || !auth.UserId.HasValue)
            {
                sw.Stop();
                return new List<OHLCData>();
            }

            var request = new ChartHistoryRequestDto
            {
                ClientId = auth.UserId.Value,
                SymbolId = symbolId,
                Period = period,
                NumbersOfCandles = numberOfCandles
            };
            
            var (success, message, candles, userError) = await _apiService.GetLastCandlesAsync(request);
            sw.Stop();
            if (success && candles != null && candles.Count > 0)
            {
                // The result is always sorted ascending by time. LoadInitialChartAsync relies on
                // this when it takes the tail.
                return candles.Select(c => c.ToOHLCData()).OrderBy(x => x.Time).ToList();
            }
            return new List<OHLCData>();
        }
        catch (Exception)
        {
            sw.Stop();
            return new List<OHLCData>();
        }
    }


    /// <summary>
    /// Fetch only the latest candles (up to 6) from server, persist them,
    /// and notify subscribers (UI) that fresher data is available.
    /// This is used after loading a cached chart to fetch the last bars without pulling
    /// the entire history.
    /// </summary>
    public async Task DeltaSyncLatestAsync(SymbolId symbolId, int period)
    {
        try
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsAuthenticated || !auth.UserId.HasValue)
                return;

            var request = new ChartHistoryRequestDto
            {
                ClientId = auth.UserId.Value,
                SymbolId = symbolId,
                Period = period,
                NumbersOfCandles = 6
            };

            var (success, _, candles, _) = await _apiService.GetLastCandlesAsync(request).ConfigureAwait(false);
            if (!success || candles == null || candles.Count == 0)
                return;

            var valid = candles.Select(c => c.ToOHLCData()).OrderBy(x => x.Time).ToList();
            var sanitized = RejectCrossScaleOutliers(symbolId, period, valid);
            if (sanitized.Count == 0)
                return;

            await _candleCache.SaveCandlesAsync(symbolId, period, sanitized).ConfigureAwait(false);

            // Notify subscribers that latest candles are ready
            try
            {
                // Subscribers run on the background thread that Task.Run used. Their exceptions
                // are swallowed so a faulty handler cannot affect the cache write that has already
                // happened.
                CandlesRefreshed?.Invoke(symbolId, period, sanitized);
            }
            catch { }
        }
        catch
        {
            // ignore background sync exceptions
        }
    }

    /// <summary>
    /// Fires the <see cref="InitialLoadCompleted"/> event in a swallow-guarded way
    /// so no subscriber exception can leak back into the download path.
    /// </summary>
    private void RaiseInitialLoadCompleted(SymbolId symbolId, int period, int visibleCount)
    {
        try
        {
            InitialLoadCompleted?.Invoke(symbolId, period, visibleCount);
        }
        catch { }
    }
    
    /// <summary>
    /// Clear cache for a symbol/period
    /// </summary>
    public void ClearCacheForSymbol(SymbolId symbolId, int period)
    {
        _candleCache.ClearCache(symbolId, period);
        // The candle and indicator caches are cleared together, since indicator states keyed to
        // the removed candles would otherwise match stale counts.
        _indicatorCache.ClearCacheForSymbol(symbolId, period);
    }
    
    /// <summary>
    /// Evict cached candles from RAM (disk cache remains intact)
    /// </summary>
    public void EvictFromMemory(SymbolId symbolId, int period)
    {
        _candleCache.EvictFromMemory(symbolId, period);
    }
}

/// <summary>
/// Result of chart data loading operation
/// </summary>
public class ChartDataResult
{
    public bool Success { get; set; }
    public List<OHLCData> Candles { get; set; } = new();
    public string Source { get; set; } = string.Empty;
    public string? Message { get; set; }
    public bool CanScrollBack { get; set; }
}

/// <summary>
/// Result of indicator calculation operation
/// </summary>
public class IndicatorResult
{
    public bool Success { get; set; }
    public IndicatorInstance? Indicator { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? Message { get; set; }
}
