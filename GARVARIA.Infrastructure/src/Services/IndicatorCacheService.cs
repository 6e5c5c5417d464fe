/*
 * Keeps indicator calculation results per symbol, timeframe and indicator settings in two layers:
 * an in-memory dictionary and one binary file per key under the user's application-data folder.
 * SaveIndicatorAsync builds a state object from the indicator's output and stores it in memory,
 * then writes it to disk under a per-key semaphore. LoadIndicatorStateAsync checks memory first
 * and falls back to the file, which it parses in either the current layout (version 2) or the
 * older layout. It returns null for a missing, mismatched or unreadable file, and deletes files
 * that proved corrupt. The other loaders reshape that state, and the clear methods remove entries
 * by key, by symbol and timeframe prefix, or in bulk.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Branding;

namespace GARVARIA.Infrastructure.Services;

public class IndicatorCacheService
{
    /// <summary>
    /// Holds the most recent state per cache key; it is filled by saves and by successful file
    /// loads, and a hit here skips disk access entirely.
    /// </summary>
    private readonly ConcurrentDictionary<string, IndicatorCalculationState> _memoryCache = new();
    private readonly string _cacheDirectory;
    /// <summary>
    /// One single-slot semaphore per cache key, created on first save and kept for the service's
    /// lifetime so that later saves of the same key queue on the same instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new();

    public IndicatorCacheService()
    {
        // SpecialFolderOption.Create makes the application-data folder exist; CreateDirectory then
        // adds the brand and IndicatorCache subfolders, and does nothing if they already exist.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        _cacheDirectory = Path.Combine(appData, Brand.AppDataFolder, "IndicatorCache");
        Directory.CreateDirectory(_cacheDirectory);
    }

    private static string GenerateCacheKey(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        // Inputs are sorted by key, so the same settings in any insertion order give the same
        // string, e.g. {Period=14, Source=Close} becomes "Period=14|Source=Close".
        var paramsHash = string.Join("|", indicator.InputValues.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}"));
        var hash = ComputeHash(indicator.Type + "_" + paramsHash);
        // The key starts with symbol and timeframe followed by an underscore, which is the prefix
        // ClearCacheForSymbol matches; only the hash separates instances of the same indicator
        // type with different inputs.
        return $"{symbolId}_{timeframe}_{indicator.Type}_{hash}";
    }

    private static string ComputeHash(string input)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = md5.ComputeHash(inputBytes);
        // The 16-byte MD5 digest becomes 32 hex characters, of which only the first 8 are kept.
        return Convert.ToHexString(hashBytes)[..8];
    }

    /// <summary>
    /// The "indicator_" prefix and ".bin" suffix must match the search patterns used by
    /// ClearCacheForSymbol and ClearAllCaches.
    /// </summary>
    private string GetCacheFilePath(string cacheKey) => Path.Combine(_cacheDirectory, $"indicator_{cacheKey}.bin");
    
    private SemaphoreSlim GetFileLock(string cacheKey)
    {
        return _fileLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Save indicator state (calculation state + cached results)
    /// </summary>
    public async Task SaveIndicatorAsync(
        SymbolId symbolId, 
        int timeframe, 
        IndicatorInstance indicator,
        Dictionary<string, object>? stateData = null,
        int candleCount = 0,
        DateTime? lastCandleTime = null)
    {
        // An indicator with neither main values nor named series is not saved, so neither the
        // memory cache nor the file changes.
        if (indicator.Values.Count == 0 && indicator.Series.Count == 0)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        var cacheKey = GenerateCacheKey(symbolId, timeframe, indicator);
        var filePath = GetCacheFilePath(cacheKey);
        
        // Use file-level lock to prevent concurrent writes
        var fileLock = GetFileLock(cacheKey);
        // If another save of the same key holds the lock for more than 5 seconds, this call
        // returns without saving anything.
        var lockAcquired = await fileLock.WaitAsync(TimeSpan.FromSeconds(5));
        if (!lockAcquired)
        {
            return;
        }
        
        // Explicit arguments win. Otherwise CandleCount is taken from the main values, or else
        // from the first named series: with candleCount 0, no main values and a first series of
        // 300 points, it becomes 300. LastCandleTime falls back the same way, to DateTime.MinValue
        // when there is nothing to read.
        try
        {
        // Prepare calculation state
        var state = new IndicatorCalculationState
        {
            CandleCount = candleCount > 0 ? candleCount : 
                (indicator.Values.Count > 0 ? indicator.Values.Count : 
                 (indicator.Series.Values.FirstOrDefault()?.Count ?? 0)),
            LastCandleTime = lastCandleTime ?? 
                (indicator.Values.Count > 0 ? indicator.Values.Last().Time : 
                 (indicator.Series.Values.FirstOrDefault()?.LastOrDefault().Time ?? DateTime.MinValue)),
            CachedResults = new Dictionary<string, List<(DateTime time, double? value)>>(),
            StateData = stateData ?? new Dictionary<string, object>(),
            LastUpdate = DateTime.UtcNow
        };

        // For backward compatibility, also store in CachedResults
        if (indicator.Values.Count > 0)
        {
            // The main values are stored under the reserved key "__Values", which
            // LoadIndicatorValuesAsync uses only when there is no other series.
            state.CachedResults["__Values"] = indicator.Values;
        }

        // Copy all series from indicator
        foreach (var series in indicator.Series)
        {
            // Named series are added after "__Values", so a series with that same name would
            // replace the main values.
            state.CachedResults[series.Key] = series.Value;
        }

        // Store in memory cache
        _memoryCache[cacheKey] = state;

        // Save in background thread to not block
        await Task.Run(() =>
        {
            // The memory cache was updated before this write, so loads in this process see the new
            // state even if the write throws. FileMode.Create truncates an existing file, and
            // FileShare.None blocks other readers while writing.
            using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var writer = new BinaryWriter(fileStream);

            // Write version marker and indicator type for validation
            writer.Write(2); // Version 2: New format with calculation state
            // The layout is: int version, string type, int candle count, long time, string JSON,
            // int series count, then for each series a string name, an int count and per point a
            // long time, a bool flag and a double only when the flag is true.
            // LoadIndicatorStateAsync must read exactly this order.
            writer.Write(indicator.Type);

            // Write calculation state
            writer.Write(state.CandleCount);
            // ToBinary keeps the DateTime Kind, which DateTime.FromBinary restores on load.
            writer.Write(state.LastCandleTime.ToBinary());
            
            // Serialize StateData as JSON
            var stateDataJson = JsonSerializer.Serialize(state.StateData);
            // BinaryWriter writes the string with a length prefix, which BinaryReader.ReadString
            // reads back.
            writer.Write(stateDataJson);

            // Write all series
            writer.Write(state.CachedResults.Count);
            foreach (var series in state.CachedResults)
            {
                writer.Write(series.Key);
                var valueList = series.Value;
                writer.Write(valueList.Count);
                foreach (var (time, value) in valueList)
                {
                    writer.Write(time.ToBinary());
                    writer.Write(value.HasValue);
                    if (value.HasValue)
                        writer.Write(value.Value);
                }
            }
        });

        sw.Stop();
        var seriesCount = state.CachedResults.Values.Sum(v => v.Count);
        }
        catch (Exception)
        {
            // Any failure during the write is swallowed, so the caller cannot tell whether the
            // file was written.
            sw.Stop();
        }
        finally
        {
            // Released in finally so a failed write never leaves the key locked for later saves.
            fileLock.Release();
        }
    }

    /// <summary>
    /// Load indicator calculation state (preferred)
    /// </summary>
    public async Task<IndicatorCalculationState?> LoadIndicatorStateAsync(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        // A memory hit returns the same state instance that is stored in the cache, not a copy.
        var sw = Stopwatch.StartNew();
        var cacheKey = GenerateCacheKey(symbolId, timeframe, indicator);

        // Check memory cache first
        if (_memoryCache.TryGetValue(cacheKey, out var cachedState))
        {
            sw.Stop();
            var seriesCount = cachedState.CachedResults.Values.Sum(v => v.Count);
            return cachedState;
        }

        var filePath = GetCacheFilePath(cacheKey);

        // A missing file means no cache, and nothing is removed from memory.
        if (!File.Exists(filePath))
        {
            sw.Stop();
            return null;
        }

        try
        {
            var state = await Task.Run(() =>
            {
                // FileShare.Read lets other readers open the file at the same time but refuses
                // while a save holds it with FileShare.None, which raises an IOException handled
                // below.
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fileStream);

                var version = reader.ReadInt32();
                var storedType = reader.ReadString();
                
                // Validate indicator type
                if (storedType != indicator.Type)
                {
                    // A file written by a different indicator type is ignored but kept on disk,
                    // and nothing is cached.
                    return null;
                }

                var state = new IndicatorCalculationState();

                // Every version other than 2 is parsed as the older layout, which has no candle
                // count, time or state-data fields after the type string.
                if (version == 2)
                {
                    // New format with calculation state
                    state.CandleCount = reader.ReadInt32();
                    state.LastCandleTime = DateTime.FromBinary(reader.ReadInt64());
                    
                    var stateDataJson = reader.ReadString();
                    // System.Text.Json turns object-typed values into JsonElement, so StateData
                    // values come back as JsonElement rather than their original types.
                    state.StateData = JsonSerializer.Deserialize<Dictionary<string, object>>(stateDataJson) ?? new();
                    
                    var seriesCount = reader.ReadInt32();

                    for (int j = 0; j < seriesCount; j++)
                    {
                        var seriesName = reader.ReadString();
                        var count = reader.ReadInt32();
                        var list = new List<(DateTime time, double? value)>(count);
                        
                        for (int i = 0; i < count; i++)
                        {
                            var time = DateTime.FromBinary(reader.ReadInt64());
                            var hasValue = reader.ReadBoolean();
                            double? value = hasValue ? reader.ReadDouble() : null;
                            list.Add((time, value));
                        }

                        state.CachedResults[seriesName] = list;
                    }
                }
                else
                {
                    // Old format - convert to new format
                    var seriesCount = reader.ReadInt32();

                    // This reads the same per-series layout as version 2, starting right after the
                    // type string.
                    for (int j = 0; j < seriesCount; j++)
                    {
                        var seriesName = reader.ReadString();
                        var count = reader.ReadInt32();
                        var list = new List<(DateTime time, double? value)>(count);
                        
                        for (int i = 0; i < count; i++)
                        {
                            var time = DateTime.FromBinary(reader.ReadInt64());
                            var hasValue = reader.ReadBoolean();
                            double? value = hasValue ? reader.ReadDouble() : null;
                            list.Add((time, value));
                        }

                        state.CachedResults[seriesName] = list;
                    }

                    // Calculate state from cached data
                    var firstSeries = state.CachedResults.Values.FirstOrDefault();
                    // The old layout stores no state, so both fields are rebuilt from the first
                    // series read; with no points they keep their defaults.
                    if (firstSeries != null && firstSeries.Count > 0)
                    {
                        state.CandleCount = firstSeries.Count;
                        state.LastCandleTime = firstSeries.Last().Time;
                    }
                }

                return state;
            });

            // Only a state that parsed successfully is cached, so a type mismatch is retried from
            // disk on every call.
            if (state != null)
            {
                // Cache in memory
                _memoryCache[cacheKey] = state;
                
                sw.Stop();
                var seriesCount = state.CachedResults.Values.Sum(v => v.Count);
                
                return state;
            }
            
            return null;
        }
        catch (EndOfStreamException)
        {
            // A truncated file is treated as corrupt: it is dropped from memory and deleted, and a
            // failed delete is ignored.
            sw.Stop();
            
            // Remove corrupted cache entry
            _memoryCache.TryRemove(cacheKey, out _);
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch { }
            
            return null;
        }
        catch (Exception ex)
        {
            sw.Stop();
            
            // Only these I/O and format errors delete the file; any other exception, such as a
            // JsonException from bad state data, returns null and leaves the file in place.
            if (ex is IOException or FormatException or InvalidDataException)
            {
                _memoryCache.TryRemove(cacheKey, out _);
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch { }
            }
            
            return null;
        }
    }

    /// <summary>
    /// Load cached indicator values (backward compatible - uses new state method internally)
    /// </summary>
    [Obsolete("Use LoadIndicatorStateAsync instead for better performance with incremental updates")]
    public async Task<Dictionary<string, object>?> LoadIndicatorAsync(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        // Use new state-based method internally
        var state = await LoadIndicatorStateAsync(symbolId, timeframe, indicator);
        
        // The returned dictionary maps each series name, including "__Values" when present, to its
        // list of points boxed as object.
        if (state == null)
            return null;

        // Convert to old format for backward compatibility
        var resultDict = new Dictionary<string, object>();
        foreach (var kvp in state.CachedResults)
        {
            resultDict[kvp.Key] = kvp.Value;
        }
        return resultDict;
    }

    /// <summary>
    /// Cached values of an indicator as one row per candle, one column per output series (the
    /// named series in key order, else the main values). Empty when nothing is cached.
    /// </summary>
    public async Task<List<decimal?[]>> LoadIndicatorValuesAsync(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        var state = await LoadIndicatorStateAsync(symbolId, timeframe, indicator);
        if (state == null || state.CachedResults.Count == 0)
            return new List<decimal?[]>();

        // Columns are the named series ordered by key, leaving out "__Values".
        var columns = state.CachedResults.Where(kv => kv.Key != "__Values").OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        // When no named column is left, the only key present is "__Values", so the indexer below
        // finds it.
        if (columns.Count == 0)
            columns.Add(state.CachedResults["__Values"]);

        // Rows are matched by position, not by time, and shorter columns are padded with null:
        // columns of 3 and 2 points give 3 rows, the last being [third value, null].
        var rowCount = columns.Max(c => c.Count);
        var rows = new List<decimal?[]>(rowCount);
        for (int i = 0; i < rowCount; i++)
        {
            var row = new decimal?[columns.Count];
            for (int j = 0; j < columns.Count; j++)
            {
                // A finite value beyond decimal's range makes the cast below throw
                // OverflowException.
                var value = i < columns[j].Count ? columns[j][i].Value : null;
                // NaN and infinities have no decimal form and count as gaps.
                row[j] = value.HasValue && double.IsFinite(value.Value) ? (decimal)value.Value : null;
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Check if indicator has cached data
    /// </summary>
    public bool HasCache(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        // Only existence is checked; a file with the wrong type or corrupt content still counts as
        // cached.
        var cacheKey = GenerateCacheKey(symbolId, timeframe, indicator);

        // Check memory cache
        if (_memoryCache.ContainsKey(cacheKey))
            return true;

        // Check file cache
        var filePath = GetCacheFilePath(cacheKey);
        return File.Exists(filePath);
    }

    /// <summary>
    /// Clear cache for specific indicator
    /// </summary>
    public void ClearCache(SymbolId symbolId, int timeframe, IndicatorInstance indicator)
    {
        var cacheKey = GenerateCacheKey(symbolId, timeframe, indicator);
        var filePath = GetCacheFilePath(cacheKey);

        // The memory entry is removed even when no file exists, and a failed file delete throws to
        // the caller.
        _memoryCache.TryRemove(cacheKey, out _);
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    /// <summary>
    /// Clear all cached indicators for a symbol
    /// </summary>
    public void ClearCacheForSymbol(SymbolId symbolId, int timeframe)
    {
        // The trailing underscore keeps timeframe 1 (prefix "X_1_") from also matching keys for
        // timeframe 15 ("X_15_").
        var prefix = $"{symbolId}_{timeframe}_";

        // Clear from memory cache
        var keysToRemove = _memoryCache.Keys.Where(k => k.StartsWith(prefix)).ToList();
        foreach (var key in keysToRemove)
        {
            _memoryCache.TryRemove(key, out _);
        }

        // Clear from file cache
        if (Directory.Exists(_cacheDirectory))
        {
            // The file pattern adds "indicator_" to the same prefix, because file names are the
            // cache key wrapped by GetCacheFilePath.
            var files = Directory.GetFiles(_cacheDirectory, $"indicator_{prefix}*.bin");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Clear all indicator caches
    /// </summary>
    public void ClearAllCaches()
    {
        _memoryCache.Clear();

        if (Directory.Exists(_cacheDirectory))
        {
            // Every .bin file in the cache folder is deleted, whichever symbol or timeframe it
            // belongs to.
            var files = Directory.GetFiles(_cacheDirectory, "*.bin");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Clear only memory cache (for memory pressure)
    /// </summary>
    public void ClearMemoryCacheOnly()
    {
        var count = _memoryCache.Count;
        // Files on disk stay, so later loads read them again and refill the memory cache.
        _memoryCache.Clear();
    }
}
