using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.Domain.Models;
using BriveTra.Core.Models.ValueObject;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GARVARIA.Infrastructure.Services;

/// <summary>
/// Servicio responsable de gestionar los datos de las velas para gráficos.
/// Mantiene un cache en memoria para fácil acceso desde la interfaz de usuario.
/// Delegó la lógica de carga a ChartingService.
/// </summary>
public class ChartDataService {
    private readonly CandleCacheService _candleCache;
    private readonly RequestsApiService _apiService = new();
    private readonly ConcurrentDictionary<string, List<OHLCData>> _chartDataCache = new();
    private readonly ConcurrentDictionary<SymbolId, string> _symbolNames = new();
    private readonly IndicatorCacheService _indicatorCache;
    private readonly ChartingService _chartingService;

    public event Action<SymbolId, string, int>? CandlesRefreshed;
    public event Action<SymbolId, string, int>? InitialLoadCompleted;

    private void RaiseInitialLoadCompleted(SymbolId symbolId, string symbolName, int period) {
        // Exceptions from subscribers are swallowed so that a failing listener cannot make a
        // completed load report failure.
        try { InitialLoadCompleted?.Invoke(symbolId, symbolName, period); } catch (Exception) { }
    }

    /// <summary>
    /// Cuando ChartingService (disparado por su pool) refresca velas, fusiona las nuevas
    /// en nuestra caché <c>_chartDataCache</c> y dispara el evento para nuestras claves,
    /// para que los suscriptores existentes (ChartWindow.OnCandlesRefreshed) reciban una
    /// actualización en el mismo timeframe sin cambios en la UI.
    /// </summary>
    private void OnChartingServiceCandlesRefreshed(SymbolId symbolId, int period, List<OHLCData> latest) {
        try {
            if (latest == null || latest.Count == 0) return;

            // The refreshed symbol's name comes from its loads; the key is "{symbolName}_{period}".
            if (!_symbolNames.TryGetValue(symbolId, out var refreshedName)) return;
            var suffix = $"_{period}";
            var keysToNotify = new System.Collections.Generic.List<string>();

            foreach (var key in _chartDataCache.Keys) {
                // Only the refreshed symbol's key on this timeframe receives its candles.
                if (key != GetCacheKey(refreshedName, period)) continue;
                if (!_chartDataCache.TryGetValue(key, out var cachedList)) continue;

                // The merge mutates the cached list in place while holding that list as the lock.
                // Writers that do not take this lock can still touch the same list.
                lock (cachedList) {
                    foreach (var fresh in latest) {
                        // Candles are matched by exact Time. A match replaces the whole cached
                        // object, and a new one is appended only when it is later than the last
                        // cached candle, so the list stays in ascending time order.
                        var existingIdx = cachedList.FindIndex(c => c.Time == fresh.Time);
                        if (existingIdx >= 0) {
                            cachedList[existingIdx] = fresh;
                        } else if (cachedList.Count == 0 || fresh.Time > cachedList[^1].Time) {
                            cachedList.Add(fresh);
                        }
                        // Si llega una vela más antigua de la que tenemos y no existe, la ignoramos
                        // para no introducir huecos (no recargamos históricos aquí).
                    }
                }

                // The symbol name is the key minus the "_{period}" suffix, e.g. "EURUSD_5" with
                // suffix "_5" gives "EURUSD".
                keysToNotify.Add(key[..(key.Length - suffix.Length)]);
            }

            foreach (var name in keysToNotify) {
                // Each listener call is wrapped separately, so one subscriber that throws does not
                // stop the notifications for the other keys.
                try { CandlesRefreshed?.Invoke(symbolId, name, period); } catch (Exception) { }
            }
        } catch (Exception) { }
    }
    
    // Constructor con dependencias inyectadas
    public ChartDataService(CandleCacheService candleCache, IndicatorCacheService indicatorCache, IndicatorService indicatorService, ChartingService chartingService) {
        _candleCache = candleCache;
        _indicatorCache = indicatorCache;
        _chartingService = chartingService;

        // Suscribirse a refrescos periódicos del charting service (las velas del pool se fusionan en _chartDataCache)
        _chartingService.CandlesRefreshed += OnChartingServiceCandlesRefreshed;
    }
    
    // Constructor sin parámetros para compatibilidad circular
    public ChartDataService() {
        _candleCache = new CandleCacheService();
        _indicatorCache = new IndicatorCacheService();
        var indicatorService = new IndicatorService((IndicatorPersistenceService?)null);
        _chartingService = new ChartingService(_candleCache, _indicatorCache, _apiService, indicatorService);
        _chartingService.CandlesRefreshed += OnChartingServiceCandlesRefreshed;
    }
    
    #region Public Methods - Acceso Rápido al Cache
    
    /// <summary>
    /// Genera una clave única para el cache en memoria
    /// </summary>
    private static string GetCacheKey(string symbolName, int period) {
        return $"{symbolName}_{period}";
    }

    /// <summary>
    /// Carga las últimas N velas para Charting (cache y API por disciplina de RequestsApiService).
    /// </summary>
    /// <param name="symbolId">ID del símbolo</param>
    /// <param name="symbolName">Nombre del símbolo</param>
    /// <param name="period">Período de tiempo</param>
    /// <param name="candleCount">Número de velas a cargar</param>
    /// <param name="forceReload">Si es true, limpia el caché del símbolo y período antes de cargar</param>
    public async Task<bool> LoadLastCandlesAsync(SymbolId symbolId, string symbolName, int period = 1, int candleCount = 500, bool forceReload = false)
    {
        try
        {
            _symbolNames[symbolId] = symbolName;
            // Si forceReload es true, limpiar los caches del símbolo antes de cargar
            if (forceReload)
            {
                // Both the local cache and ChartingService's cache are cleared before loading, so
                // the load cannot be served stale candles. If the load then fails, the symbol is
                // left with no cached data.
                ClearSymbol(symbolName, period);

                _chartingService.ClearCacheForSymbol(symbolId, period);
            }

            // Usar ChartingService que maneja disciplina y cache
            var result = await _chartingService.LoadInitialChartAsync(symbolId, period, candleCount).ConfigureAwait(false);

            // An empty or failed result leaves the existing cache entry untouched and returns
            // false without raising the event.
            if (result.Success && result.Candles.Count > 0)
            {
                var list = result.Candles;

                // Guardar en cache
                var key = GetCacheKey(symbolName, period);
                // A copy is stored so later changes to the cache entry do not alias the list owned
                // by ChartingService's result.
                _chartDataCache[key] = list.ToList();

                // Disparar evento para que los indicadores se redibujen
                RaiseInitialLoadCompleted(symbolId, symbolName, period);
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Obtiene las velas del periodo objetivo agregadas desde el periodo 1.
    /// Si ya existe un cache persistido para targetPeriod, se usa directamente.
    /// En caso contrario se cargan velas m1, se agregan, se persisten y se guardan en memoria.
    /// </summary>
    public async Task<List<OHLCData>> EnsureAggregatedFromM1Async(SymbolId symbolId, string symbolName, int targetPeriod, int m1FetchCount = 50000)
    {
        // Period 1 or lower is never aggregated. The caller gets only what the memory cache
        // already holds for that period, which may be empty.
        if (targetPeriod <= 1)
            return GetChartData(symbolName, targetPeriod);

        try
        {
            // When a persisted cache exists for the target period, it wins over any fresh
            // aggregation. It is only bypassed if it loads no candles.
            if (_candleCache.HasPersistedCache(symbolId, targetPeriod))
            {
                var persisted = await _candleCache.LoadLastCandlesAsync(symbolId, targetPeriod, int.MaxValue).ConfigureAwait(false);
                if (persisted.Count > 0)
                {
                    var key = GetCacheKey(symbolName, targetPeriod);
                    _chartDataCache[key] = persisted.ToList();
                    return persisted;
                }
            }

            // This load replaces the in-memory M1 entry for the symbol and raises
            // InitialLoadCompleted for period 1 as a side effect.
            var m1Loaded = await LoadLastCandlesAsync(symbolId, symbolName, 1, m1FetchCount).ConfigureAwait(false);
            if (!m1Loaded)
                return new List<OHLCData>();

            var m1List = GetChartData(symbolName, 1);
            if (m1List.Count == 0)
                return new List<OHLCData>();

            var aggregated = AggregateM1ToHigherTimeframe(m1List, targetPeriod);
            if (aggregated.Count == 0)
                return new List<OHLCData>();

            // The aggregate is persisted before it is cached in memory. If saving throws, the
            // catch below returns an empty list and the memory cache is left unchanged.
            await _candleCache.SaveCandlesAsync(symbolId, targetPeriod, aggregated).ConfigureAwait(false);
            var cacheKey = GetCacheKey(symbolName, targetPeriod);
            _chartDataCache[cacheKey] = aggregated.ToList();
            return aggregated;
        }
        catch (Exception)
        {
            return new List<OHLCData>();
        }
    }

    /// <summary>
    /// Agrega velas M1 en barras contiguas del timeframe objetivo (cierres al final de cada bloque).
    /// Los periodos d1, semana 1 y mes 1 usan ventanas naturales (día, semana desde el lunes, día 1 del mes).
    /// </summary>
    private static List<OHLCData> AggregateM1ToHigherTimeframe(List<OHLCData> m1, int targetPeriod) {
        if (m1 == null || m1.Count == 0)
            return new List<OHLCData>();

        // Periods 7, 8 and 9 use calendar day, week and month boundaries. All other periods use
        // fixed spans from TimeframeMinutes, where unknown periods fall back to 1 minute. Each
        // DateTime keeps its Kind, so no time-zone conversion happens.
        Func<DateTime, DateTime> bucketStart = targetPeriod switch {
            // d1 — un día natural (00:00 hasta 00:00)
            7 => t => new DateTime(t.Year, t.Month, t.Day, 0, 0, 0, t.Kind),
            // week1 — lunes→domingo
            8 => t => {
                var midnight = new DateTime(t.Year, t.Month, t.Day, 0, 0, 0, t.Kind);
                // DayOfWeek numbers Sunday as 0. Shifting by 6 modulo 7 makes Monday 0 and Sunday
                // 6, so a Sunday goes back 6 days to the Monday before it.
                int dowFromMonday = ((int)midnight.DayOfWeek + 6) % 7;
                return midnight.AddDays(-dowFromMonday);
            },
            // month1 — día 1 → último día calendario
            9 => t => new DateTime(t.Year, t.Month, 1, 0, 0, 0, t.Kind),
            _ => t => {
                var minutes = TimeframeMinutes(targetPeriod);
                // Unreachable for the mapped periods, since TimeframeMinutes never returns less
                // than 1. It only guards against a zero-length span in the division below.
                if (minutes <= 0) return t;
                var span = TimeSpan.FromMinutes(minutes).Ticks;
                // Integer division floors the tick count to a multiple of the bucket length from
                // DateTime.MinValue. For 15 minutes, 10:37 becomes 10:30 and 10:45 stays 10:45.
                return new DateTime(t.Ticks / span * span, t.Kind);
            }
        };

        // The capacity is an estimate of the bucket count, with a floor of 8. For example, 50000
        // M1 candles at period 5 (60 minutes) give 833.
        var result = new List<OHLCData>(Math.Max(8, m1.Count / Math.Max(1, TimeframeMinutes(targetPeriod))));
        OHLCData? current = null;
        DateTime currentStart = DateTime.MinValue;

        foreach (var c in m1) {
            var start = bucketStart(c.Time);

            // Buckets are closed whenever the bucket start changes, so the input must be in
            // ascending time order. Unsorted input would produce repeated partial bars.
            if (current == null || start != currentStart) {
                if (current != null)
                    result.Add(current);
                // Open comes from the first M1 candle and Close from the last M1 candle of each
                // bucket. Time is the bucket start, not the time of the first candle.
                current = new OHLCData {
                    Time = start,
                    Open = c.Open,
                    High = c.High,
                    Low = c.Low,
                    Close = c.Close
                };
                currentStart = start;
            }
            else {
                current.High = Math.Max(current.High, c.High);
                current.Low = Math.Min(current.Low, c.Low);
                current.Close = c.Close;
            }
        }

        if (current != null)
            result.Add(current);

        return result;
    }

    /// <summary>Minutos que representa el periodo en el API (period 1 = M1).</summary>
    private static int TimeframeMinutes(int period) => period switch {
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

    /// <summary>
    /// Agrega un tick (precio) al símbolo y actualiza las velas.
    /// NO refresca los datos del servidor - solo actualiza el cache local con el precio en vivo.
    /// </summary>
    public void AddTick(string symbol, double price, int period = 1, string dataType = "bid") {
        var key = GetCacheKey(symbol, period);
        if (!_chartDataCache.TryGetValue(key, out var chartList)) {
            // No existe en cache, no hacer nada (los datos se cargarán al abrir el gráfico)
            return;
        }

        // The null check runs only after a cache hit, so a null dataType for an uncached symbol
        // returns silently without throwing.
        ArgumentNullException.ThrowIfNull(dataType);

        // MT5 style: getting the current candle start time (floor current time to the period).
        // The time is UTC, as the server's and the cache's candles are.
        var now = DateTime.UtcNow;
        // The clock is floored to the period's span, as AggregateM1ToHigherTimeframe does, so an
        // H1 tick lands in the hour's candle. Days and weeks fall on midnight and on Monday, since
        // DateTime.MinValue is a Monday midnight; a month starts on its first day.
        var span = TimeSpan.FromMinutes(TimeframeMinutes(period)).Ticks;
        var currentCandleTime = period == 9
            ? new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind)
            : new DateTime(now.Ticks / span * span, now.Kind);

        // The list is changed under the same lock that the refresh merge and UpdateLastCandle take.
        lock (chartList) {
            if (chartList.Count == 0) {
                chartList.Add(new OHLCData {
                    Time = currentCandleTime,
                    Open = price,
                    High = price,
                    Low = price,
                    Close = price
                });
                return;
            }

            var lastCandle = chartList.Last();

            // A tick with a time earlier than the last candle changes nothing. A new candle opens at
            // the previous close, so there is no gap between candles.
            if (lastCandle.Time < currentCandleTime) {
                // Brand new candle for the current timeframe
                var newCandle = new OHLCData {
                    Time = currentCandleTime,
                    Open = lastCandle.Close,
                    High = Math.Max(lastCandle.Close, price),
                    Low = Math.Min(lastCandle.Close, price),
                    Close = price
                };
                chartList.Add(newCandle);

                // Maintain optimal memory cache size
                if (chartList.Count > 1000) {
                    chartList.RemoveAt(0);
                }
            }
            else if (lastCandle.Time == currentCandleTime) {
                // Modify the currently open candle
                lastCandle.High = Math.Max(lastCandle.High, price);
                lastCandle.Low = Math.Min(lastCandle.Low, price);
                lastCandle.Close = price;
            }
        }
    }
    
    /// <summary>
    /// Obtiene la lista de datos OHLC desde cache en memoria
    /// </summary>
    /// <param name="symbolName">Nombre del símbolo</param>
    /// <param name="period">Período de tiempo</param>
    /// <returns>Lista de velas o lista vacía si no existe en cache</returns>
    public List<OHLCData> GetChartData(string symbolName, int period = 1) {
        var key = GetCacheKey(symbolName, period);
        if (_chartDataCache.TryGetValue(key, out var candles)) {
            // A copy is returned so callers can enumerate it while ticks and merges change the
            // cached list.
            return candles.ToList();
        }

        return [];
    }
    
    /// <summary>
    /// Actualiza las velas en cache
    /// </summary>
    /// <param name="symbolName">Nombre del símbolo</param>
    /// <param name="period">Período de tiempo</param>
    /// <param name="candles">Nuevas velas</param>
    public void UpdateChartData(string symbolName, int period, List<OHLCData> candles) {
        var key = GetCacheKey(symbolName, period);
        // The caller's list is copied, so later changes to it do not reach the cache.
        _chartDataCache[key] = candles.ToList();
    }
    
    /// <summary>
    /// Limpia todo el cache en memoria
    /// </summary>
    public void Clear() {
        _chartDataCache.Clear();
    }
    
    /// <summary>
    /// Limpia el cache para un símbolo específico
    /// </summary>
    public void ClearSymbol(string symbol, int? period = null) {
        if (period.HasValue) {
            // Limpiar período específico
            var key = GetCacheKey(symbol, period.Value);
            if (_chartDataCache.TryGetValue(key, out var candles)) {
                // The list is emptied before the key is removed, so any holder of the old
                // reference, such as a merge in progress, sees no stale candles.
                candles.Clear();
                _chartDataCache.TryRemove(key, out _);
            }
            return;
        }

        // Limpiar todos los períodos del símbolo
        var keysToRemove = _chartDataCache.Keys.Where(k => k.StartsWith(symbol + "_")).ToList();
        foreach (var key in keysToRemove) {
            _chartDataCache.TryRemove(key, out _);
        }
    }
    
    /// <summary>
    /// Limpia TODO el cache en memoria, de velas (por sesión) y de indicadores (por sesión) para un cambio de inicio de sesión.
    /// </summary>
    public void ClearAll()
    {
        // Limpiar _chartDataCache (usado por charting y toda la UI)
        _chartDataCache.Clear();

        // CandleCacheService: solo memoria
        try { _candleCache.EvictAllFromMemory(); } catch { }

        // IndicatorCacheService: solo memoria (persistencia en disco es por sesión)
        try { _indicatorCache.ClearMemoryCacheOnly(); } catch { }
    }

    
    /// <summary>
    /// Libera de forma inmediata las velas en RAM y la caché de indicadores
    /// de un instrumento cuyos gráficos no están abiertos.
    /// Los datos en disco NO se borran: se recargan on-demand al abrir de nuevo.
    /// </summary>
    public void EvictSymbolFromMemory(string symbolName, SymbolId symbolId, int period) {
        var key = GetCacheKey(symbolName, period);
        _chartDataCache.TryRemove(key, out _);
        _chartingService.EvictFromMemory(symbolId, period);
    }
    
    /// <summary>
    /// Obtiene el número actual de velas en el cache
    /// </summary>
    public int GetCandleCount(string symbol, int period = 1) {
        var key = GetCacheKey(symbol, period);
        if (!_chartDataCache.TryGetValue(key, out var chart)) {
            return 0;
        }

        return chart.Count;
    }
    
    /// <summary>
    /// Verifica si los datos del símbolo están cargados en memoria
    /// </summary>
    public void EnsureSymbolDataPersistence(string symbol) {
        // Verificar que los datos estén cargados
        HasData(symbol);
    }
    
    /// <summary>
    /// Verifica si hay datos en el cache para un símbolo específico
    /// </summary>
    public bool HasData(string symbolName, int period = 1) {
        var key = GetCacheKey(symbolName, period);
        return _chartDataCache.TryGetValue(key, out var chart) && chart != null && chart.Count > 0;
    }
    
    /// <summary>
    /// Obtiene la última vela en el cache para un símbolo específico
    /// </summary>
    public OHLCData? GetLastCandle(string symbolName, int period = 1) {
        var key = GetCacheKey(symbolName, period);
        if (_chartDataCache.TryGetValue(key, out var chart) && chart.Count > 0) {
            return chart.Last();
        }

        return null;
    }
    
    /// <summary>
    /// Actualiza o agrega una vela al cache
    /// </summary>
    public void UpdateLastCandle(string symbolName, int period, OHLCData newCandle) {
        var key = GetCacheKey(symbolName, period);
        if (_chartDataCache.TryGetValue(key, out var candles)) {
            lock (candles) {
                // Same rules as the refresh merge, but applied only to the last candle. An older,
                // non-matching candle is dropped, and an unknown key is ignored rather than
                // created.
                if (candles.Count > 0) {
                    var lastIndex = candles.Count - 1;
                    if (candles[lastIndex].Time == newCandle.Time) {
                        // Actualizar vela existente
                        candles[lastIndex] = newCandle;
                    }
                    else if (newCandle.Time > candles[lastIndex].Time) {
                        // Agregar nueva vela
                        candles.Add(newCandle);
                    }
                }
                else {
                    candles.Add(newCandle);
                }
            }
        }
    }
    
    /// <summary>
    /// Obtiene las velas más recientes del servidor y actualiza el cache
    /// PARA CHARTING: Sincroniza la última vela desde el backend
    /// </summary>
    public async Task SyncLatestCandleAsync(SymbolId symbolId, string symbolName, int period) {
        try {
            var authService = AuthenticationService.Instance;

            if (!authService.IsAuthenticated || authService.CurrentClient == null) {
                return;
            }

            var clientId = authService.UserId;
            if (!clientId.HasValue) {
                return;
            }
            
            // Solicitar solo la última vela
            var request = new ChartHistoryRequestDto {
                ClientId = clientId.Value,
                SymbolId = symbolId,
                Period = period,
                NumbersOfCandles = 2
            };
            
            var (success, _, candlesDto, _) = await _apiService.GetLastCandlesAsync(request);
            
            if (success && candlesDto != null && candlesDto.Count > 0) {
                // Candles are sorted ascending before applying them, so the older of the two can
                // update the open candle before the newer one is appended.
                var orderedCandles = candlesDto.Select(c => c.ToOHLCData()).OrderBy(x => x.Time).ToList();
                foreach (var candle in orderedCandles) {
                    UpdateLastCandle(symbolName, period, candle);
                }
            }
        }
        catch (Exception) {
            // Error silencioso en sincronización - los errores de red son comunes
            // No queremos spam en los logs
        }
    }
    
    /// <summary>
    /// Carga candlesticks anteriores para scroll hacia atrás
    /// </summary>
    public async Task<List<OHLCData>> LoadMoreCandlesAsync(SymbolId symbolId, string symbolName, int period, int count = 100) {
        try {
            var cacheKey = GetCacheKey(symbolName, period);

            // Obtener la fecha de la vela más antigua en cache
            if (!_chartDataCache.TryGetValue(cacheKey, out var currentCandles) || currentCandles.Count == 0) {
                return [];
            }

            // The first element is taken as the oldest, which relies on the list staying in
            // ascending time order.
            var oldestTime = currentCandles.First().Time;

            // Cargar del ChartingService (disciplina + caché); fusionar: velas antiguas primero, luego visibles
            var result = await _chartingService.LoadMoreCandlesAsync(symbolId, period, oldestTime, count);
            if (result.Success && result.Candles.Count > 0) {
                // Older candles go first. The cache entry is swapped for a new list instead of
                // being changed in place, so ticks applied to the old list during the await are
                // lost.
                var mergedCandles = result.Candles.Concat(currentCandles).ToList();
                _chartDataCache[cacheKey] = mergedCandles;
                return result.Candles;
            }

            return [];
        }
        catch (Exception) {
            return [];
        }
    }
    
    /// <summary>
    /// Verifica si se pueden cargar más candlesticks al pasar el mouse
    /// </summary>
    public bool CanLoadMoreCandles(string symbolName, int period) {
        var cacheKey = GetCacheKey(symbolName, period);
        
        // Si hay datos en cache, se puede cargar más
        return _chartDataCache.TryGetValue(cacheKey, out var currentCandles) && currentCandles.Count > 0;
    }

    /// <summary>
    /// Carga las últimas velas de un símbolo por su nombre (el id sale del repositorio de símbolos
    /// del SDK) y devuelve la copia en cache. Lista vacía si el símbolo no se conoce o no hay datos.
    /// </summary>
    public async Task<List<OHLCData>> GetChartDataAsync(string symbolName, int period, int candleCount = 500) {
        var symbol = BriveTra.Trading.Symbols.SymbolRepository.Instance.GetByName(symbolName);
        if (symbol == null)
            return [];

        var loaded = await LoadLastCandlesAsync(symbol.Id, symbolName, period, candleCount).ConfigureAwait(false);
        return loaded ? GetChartData(symbolName, period) : [];
    }

    /// <summary>
    /// Refresca las velas recientes (relleno del hueco desde la cache en disco hasta ahora) y
    /// devuelve la lista en memoria del símbolo y período.
    /// </summary>
    public async Task<List<OHLCData>> RefreshRecentCandlesAsync(string symbolName, SymbolId symbolId, int period, int candleCount = 500) {
        await LoadLastCandlesAsync(symbolId, symbolName, period, candleCount).ConfigureAwait(false);
        return GetChartData(symbolName, period);
    }

    /// <summary>
    /// Descarga en segundo plano el histórico completo de un timeframe alto a la cache en disco.
    /// Lanza si no llega nada, para que el llamador pueda reintentar más tarde.
    /// </summary>
    public async Task DownloadExtendedTimeframeHistoryAsync(SymbolId symbolId, string symbolName, int period) {
        var result = await _chartingService.LoadInitialChartAsync(symbolId, period).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException($"No history for {symbolName} ({period}): {result.Message}");
    }

    /// <summary>
    /// Dibuja las velas en el gráfico (sustituye las velas anteriores). Con resetChart se muestran
    /// las últimas 100 barras; sin él se conservan el zoom y el desplazamiento actuales.
    /// tabId identifica el gráfico que llama; las velas solo van al AvaPlot recibido.
    /// </summary>
    public void LoadChartDataToPlot(ScottPlot.Avalonia.AvaPlot avaPlot, List<OHLCData> candles, int period, bool resetChart = true, string? tabId = null) {
        if (avaPlot == null || candles == null || candles.Count == 0)
            return;

        var plot = avaPlot.Plot;
        lock (plot.Sync) {
            var limits = plot.Axes.GetLimits();
            foreach (var old in plot.GetPlottables().OfType<ScottPlot.Plottables.CandlestickPlot>().ToList())
                plot.Remove(old);

            var span = TimeSpan.FromMinutes(TimeframeMinutes(period));
            var ohlcs = candles.Select(c => new ScottPlot.OHLC(c.Open, c.High, c.Low, c.Close, c.Time, span)).ToList();
            var candlePlot = plot.Add.Candlestick(ohlcs);
            // X es el índice de la vela, como en el resto del gráfico.
            candlePlot.Sequential = true;

            if (resetChart) {
                var visibleBars = Math.Min(100, candles.Count);
                plot.Axes.SetLimitsX(candles.Count - visibleBars, candles.Count - 1);
                plot.Axes.AutoScaleY();
            }
            else {
                plot.Axes.SetLimits(limits);
            }
        }

        avaPlot.Refresh();
    }
    #endregion
}
