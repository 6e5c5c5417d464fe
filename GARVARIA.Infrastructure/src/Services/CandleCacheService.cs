using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Branding;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services
{
    /// <summary>
    /// Candle cache backed by <b>one JSON file per candle series</b> (symbol × timeframe).
    ///
    /// Design goals:
    /// <list type="bullet">
    ///   <item><description>Serialize the <i>whole</i> candle history — no artificial ceiling.</description></item>
    ///   <item><description>Keep at most <see cref="MaxActiveKeys"/> series resident in memory (LRU).</description></item>
    ///   <item><description>Atomic writes (tmp + replace) so a torn write never produces a corrupt file.</description></item>
    ///   <item><description>Per-cache-key lock so concurrent writers don't interleave.</description></item>
    ///   <item><description>The async API runs its file IO in <see cref="Task.Run"/>.</description></item>
    /// </list>
    /// </summary>
    public class CandleCacheService
    {
        private readonly string _cacheDirectory;
        /// <summary>
        /// The lists here are replaced, not mutated, by UpdateLastCandleAsync under the key's write
        /// lock, so readers always see a stable snapshot.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<OHLCData>> _memoryCache = new();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _writeLocks = new();

        // LRU bookkeeping: most-recently-used key at the head, tail gets evicted when over the cap.
        private readonly Dictionary<string, LinkedListNode<string>> _lruIndex = new();
        private readonly LinkedList<string> _lruList = new();
        private readonly object _lruLock = new();

        // ------------------------------------------------------------------
        // Budget-aware sizing. Values come from ComputeBudgetService when it is
        // available; the defaults below apply otherwise.
        // ------------------------------------------------------------------
        public int HotTailSize { get; set; } = 2000;
        public int MaxActiveKeys { get; set; } = 12;

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        // ------------------------------------------------------------------
        // Wire-format DTOs. Times are stored as ticks instead of ISO strings.
        // ------------------------------------------------------------------
        private sealed class CacheFile
        {
            /// <summary>
            /// Always written as 1 by WriteToDiskAtomic.
            /// </summary>
            public int Version { get; set; } = 1;
            public ulong SymbolId { get; set; }
            public int Period { get; set; }
            public long LastSyncTicks { get; set; }
            public List<CandleDto> Candles { get; set; } = new();
        }

        private sealed class CandleDto
        {
            /// <summary>
            /// Time in DateTime ticks. Equality of ticks is what merging dedupes on.
            /// </summary>
            public long T { get; set; }
            public double O { get; set; }
            public double H { get; set; }
            public double L { get; set; }
            public double C { get; set; }
            public double V { get; set; }
        }

        public CandleCacheService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            _cacheDirectory = Path.Combine(appData, Brand.AppDataFolder, "CandleCache");
            Directory.CreateDirectory(_cacheDirectory);

            // Pull host-wide sizing from the singleton budget service at construction.
            // If the budget service isn't available, the class-level defaults stand.
            try
            {
                // If the budget service throws, the catch keeps the class defaults of 2000 and 12.
                var budget = Services.ComputeBudgetService.Instance;
                HotTailSize   = budget.RecommendedHotTailCandles;
                MaxActiveKeys = budget.RecommendedMaxActiveKeys;
            }
            catch { /* defaults are sufficient. */ }
        }

        // ---------------------------------------------------------------
        // Key & file path helpers
        // ---------------------------------------------------------------

        private static string GetCacheKey(SymbolId symbolId, int timeframe)
            => $"{symbolId}_{timeframe}";

        /// <summary>
        /// Uses the same symbol and timeframe text as GetCacheKey, so the key and the file map one
        /// to one.
        /// </summary>
        private string GetCacheFilePath(SymbolId symbolId, int timeframe)
            => Path.Combine(_cacheDirectory, $"candles_{symbolId}_{timeframe}.json");

        /// <summary>
        /// One semaphore per series with a count of 1, so a key's writers run one at a time.
        /// Entries are never removed.
        /// </summary>
        private SemaphoreSlim GetWriteLock(string key)
            => _writeLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        private static CandleDto ToDto(OHLCData c) => new()
        {
            T = c.Time.Ticks, O = c.Open, H = c.High, L = c.Low, C = c.Close, V = c.Volume,
        };

        private static OHLCData FromDto(CandleDto d) => new()
        {
            Time   = new DateTime(d.T, DateTimeKind.Unspecified),
            Open   = d.O,
            High   = d.H,
            Low    = d.L,
            Close  = d.C,
            Volume = d.V,
        };

        // ---------------------------------------------------------------
        // LRU eviction (memory only — disk stays untouched)
        // ---------------------------------------------------------------

        private void TouchLru(string key)
        {
            List<string>? evicted = null;
            lock (_lruLock)
            {
                if (_lruIndex.TryGetValue(key, out var node))
                {
                    _lruList.Remove(node);
                    _lruList.AddFirst(node);
                }
                else
                {
                    var fresh = _lruList.AddFirst(key);
                    _lruIndex[key] = fresh;
                }

                // Trims from the least recently used end until the count is back under
                // MaxActiveKeys. Lowering MaxActiveKeys takes effect on the next touch.
                while (_lruList.Count > MaxActiveKeys)
                {
                    var last = _lruList.Last!;
                    _lruList.RemoveLast();
                    _lruIndex.Remove(last.Value);
                    (evicted ??= new List<string>()).Add(last.Value);
                }
            }
            // Memory entries are removed after the LRU lock is released. The on-disk file for an
            // evicted key stays.
            if (evicted is not null)
            {
                foreach (var k in evicted)
                    _memoryCache.TryRemove(k, out _);
            }
        }

        private void ForgetLru(string key)
        {
            lock (_lruLock)
            {
                if (_lruIndex.TryGetValue(key, out var node))
                {
                    _lruList.Remove(node);
                    _lruIndex.Remove(key);
                }
            }
        }

        // ---------------------------------------------------------------
        // Disk IO
        // ---------------------------------------------------------------

        public bool HasPersistedCache(SymbolId symbolId, int timeframe)
        {
            try
            {
                return File.Exists(GetCacheFilePath(symbolId, timeframe));
            }
            catch
            {
                return false;
            }
        }

        private CacheFile? LoadFileFromDisk(SymbolId symbolId, int timeframe)
        {
            var path = GetCacheFilePath(symbolId, timeframe);
            if (!File.Exists(path)) return null;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A corrupt or missing file yields null, which callers treat the same as no
                // cache. Other IO errors, such as a sharing violation, propagate.
                return JsonSerializer.Deserialize<CacheFile>(fs, JsonOptions);
            }
            catch (Exception ex) when (ex is not IOException || ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return null;
            }
        }

        private List<OHLCData> LoadFullFromDisk(SymbolId symbolId, int timeframe)
        {
            var file = LoadFileFromDisk(symbolId, timeframe);
            if (file?.Candles is null) return new List<OHLCData>();

            var result = new List<OHLCData>(file.Candles.Count);
            foreach (var dto in file.Candles)
                result.Add(FromDto(dto));

            // Belt-and-suspenders sort — all paths write sorted but be defensive against manual edits.
            result.Sort((a, b) => a.Time.CompareTo(b.Time));
            return result;
        }

        private void WriteToDiskAtomic(SymbolId symbolId, int timeframe, IReadOnlyList<OHLCData> candles)
        {
            var path = GetCacheFilePath(symbolId, timeframe);
            // A single fixed temp name per series. The per-key write lock keeps two writers from
            // sharing it.
            var tempPath = path + ".tmp";

            try
            {
                var sw = Stopwatch.StartNew();

                var dtos = new List<CandleDto>(candles.Count);
                foreach (var c in candles) dtos.Add(ToDto(c));

                var file = new CacheFile
                {
                    Version = 1,
                    SymbolId = (ulong)symbolId,
                    Period = timeframe,
                    LastSyncTicks = DateTime.UtcNow.Ticks,
                    Candles = dtos,
                };

                // The data is forced to disk before the swap, so the file moved into place is
                // complete.
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(fs, file, JsonOptions);
                    fs.Flush(flushToDisk: true);
                }

                // Swap the temp file into place.
                if (File.Exists(path))
                    File.Replace(tempPath, path, destinationBackupFileName: null);
                else
                    File.Move(tempPath, path);

                sw.Stop();
            }
            catch (Exception)
            {
                // The temp file is removed and the error is swallowed. The previous file stays
                // intact and the caller is not told.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        // ---------------------------------------------------------------
        // Memory-only tail (MaxActiveKeys slots)
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns the in-memory snapshot of the last <see cref="HotTailSize"/> candles, populating it
        /// from disk on first access.
        /// </summary>
        private List<OHLCData> GetOrLoadHotTail(SymbolId symbolId, int timeframe)
        {
            var key = GetCacheKey(symbolId, timeframe);
            if (_memoryCache.TryGetValue(key, out var hot))
            {
                TouchLru(key);
                return hot;
            }

            // Load full file, keep tail-only in memory.
            var full = LoadFullFromDisk(symbolId, timeframe);
            var tail = TakeTail(full, HotTailSize);
            _memoryCache[key] = tail;
            TouchLru(key);
            return tail;
        }

        private static List<OHLCData> TakeTail(List<OHLCData> list, int n)
        {
            // When the list is already short enough, the same instance is returned, so the cached
            // tail may be the very list loaded from disk.
            if (list.Count <= n) return list;
            return list.GetRange(list.Count - n, n);
        }

        // ---------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------

        /// <summary>Fast path for chart initial load. Tail ≤ HotTailSize comes from memory; larger requests fall
        /// through to disk.</summary>
        public async Task<List<OHLCData>> LoadLastCandlesAsync(SymbolId symbolId, int timeframe, int count)
        {
            return await Task.Run(() =>
            {
                var hot = GetOrLoadHotTail(symbolId, timeframe);
                // The whole tail fits within the request, so a copy is returned rather than the
                // cached list.
                if (hot.Count <= count && count <= HotTailSize) return new List<OHLCData>(hot);
                // Here hot.Count is greater than count, so the range is in bounds. With 2000
                // resident and count 500, indices 1500 to 1999 are returned.
                if (count <= HotTailSize) return hot.GetRange(hot.Count - count, count);

                // Rare: caller asked for more than the hot tail. Hit disk directly, return tail of the full file.
                var full = LoadFullFromDisk(symbolId, timeframe);
                // The full list is returned as is when it is no longer than count.
                return full.Count > count ? full.GetRange(full.Count - count, count) : full;
            }).ConfigureAwait(false);
        }

        /// <summary>Returns candles in the requested window. When the key is resident in memory and the window
        /// starts inside the hot tail, takes the memory path; otherwise loads from disk.</summary>
        public async Task<List<OHLCData>> LoadCandlesAsync(SymbolId symbolId, int timeframe,
            DateTime? from = null, DateTime? to = null)
        {
            return await Task.Run(() =>
            {
                var key = GetCacheKey(symbolId, timeframe);

                // Fast-path only when memory holds the full requested range start — conservative check.
                if (_memoryCache.TryGetValue(key, out var hot) && hot.Count > 0)
                {
                    var hotStart = hot[0].Time;
                    // The memory tail holds only the newest HotTailSize candles. A window that
                    // starts before hot[0] would be missing older rows, so it must go to disk.
                    if (from is null || from >= hotStart)
                    {
                        TouchLru(key);
                        return FilterRange(hot, from, to);
                    }
                }

                var full = LoadFullFromDisk(symbolId, timeframe);
                return FilterRange(full, from, to);
            }).ConfigureAwait(false);
        }

        private static List<OHLCData> FilterRange(List<OHLCData> candles, DateTime? from, DateTime? to)
        {
            if (candles.Count == 0) return new List<OHLCData>();
            // Returns a copy even with no bounds, so callers never hold the cached list itself.
            if (from is null && to is null) return new List<OHLCData>(candles);

            var fromTicks = from?.Ticks ?? long.MinValue;
            var toTicks   = to?.Ticks ?? long.MaxValue;
            var result = new List<OHLCData>();
            foreach (var c in candles)
            {
                var t = c.Time.Ticks;
                if (t >= fromTicks && t <= toTicks) result.Add(c);
                else if (t > toTicks) break; // list is sorted ascending — bail early.
            }
            return result;
        }

        /// <summary>Paginate backwards. Loads the full series from disk.</summary>
        public async Task<List<OHLCData>> LoadCandlesBeforeAsync(SymbolId symbolId, int timeframe, DateTime beforeTime, int count)
        {
            return await Task.Run(() =>
            {
                var full = LoadFullFromDisk(symbolId, timeframe);
                if (full.Count == 0) return new List<OHLCData>();

                // Binary search — list is sorted ascending by time.
                int lo = 0, hi = full.Count;
                while (lo < hi)
                {
                    // Unsigned shift halves the sum as if it were unsigned, so the midpoint stays
                    // correct even if lo + hi exceeds int.MaxValue.
                    int mid = (lo + hi) >>> 1;
                    if (full[mid].Time < beforeTime) lo = mid + 1;
                    else hi = mid;
                }
                // lo is the first index whose time is not earlier than beforeTime, so everything
                // before it is strictly older. With times [10, 20, 30] and beforeTime 25, lo is 2
                // and candles 10 and 20 qualify.
                int endIdx = lo; // exclusive
                // beforeTime is at or before the oldest candle, so there is nothing older to page
                // into.
                if (endIdx <= 0) return new List<OHLCData>();
                // Takes up to count candles ending just before endIdx. With endIdx 2 and count 5,
                // startIdx clamps to 0 and two candles come back.
                var startIdx = Math.Max(0, endIdx - count);
                return full.GetRange(startIdx, endIdx - startIdx);
            }).ConfigureAwait(false);
        }

        /// <summary>Merge incoming candles into disk + memory (if hot). Serialized per cache key so concurrent
        /// writes for the same series don't interleave.</summary>
        public async Task SaveCandlesAsync(SymbolId symbolId, int timeframe, List<OHLCData> newCandles)
        {
            if (newCandles is null || newCandles.Count == 0) return;

            var key = GetCacheKey(symbolId, timeframe);
            var gate = GetWriteLock(key);

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    // Reads the whole file and rewrites it, so the cost of a save grows with the
                    // full history, not with the batch size.
                    var merged = MergeSorted(LoadFullFromDisk(symbolId, timeframe), newCandles);
                    WriteToDiskAtomic(symbolId, timeframe, merged);

                    // Keep hot tail in memory if either already resident (refresh) or the incoming batch reaches into it.
                    if (_memoryCache.ContainsKey(key) || IsHotCandidate(newCandles, merged))
                    {
                        // Replaces the resident list with a fresh tail of the merged data.
                        _memoryCache[key] = TakeTail(merged, HotTailSize);
                        TouchLru(key);
                    }
                }).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private static bool IsHotCandidate(List<OHLCData> incoming, List<OHLCData> merged)
        {
            if (merged.Count == 0 || incoming.Count == 0) return false;
            var lastIncoming = incoming[incoming.Count - 1].Time;
            var lastMerged = merged[merged.Count - 1].Time;
            // True only when the batch's newest candle is also the series' newest. A back-fill of
            // older history therefore does not pull the series into memory.
            return lastIncoming == lastMerged;
        }

        /// <summary>
        /// Union of two series, sorted by time. Dedupes on exact time equality, preferring
        /// the incoming copy.
        /// </summary>
        private static List<OHLCData> MergeSorted(List<OHLCData> existing, List<OHLCData> incoming)
        {
            if (existing.Count == 0)
            {
                // Copied before sorting so the caller's list is not reordered.
                var firstRun = new List<OHLCData>(incoming);
                firstRun.Sort((a, b) => a.Time.CompareTo(b.Time));
                return firstRun;
            }
            // Returns the same list instance that was passed in, not a copy.
            if (incoming.Count == 0) return existing;

            var byTime = new Dictionary<long, OHLCData>(existing.Count + incoming.Count);
            // Incoming is written second, so on equal ticks the incoming candle overwrites the
            // existing one.
            foreach (var c in existing) byTime[c.Time.Ticks] = c;
            foreach (var c in incoming) byTime[c.Time.Ticks] = c;

            var merged = new List<OHLCData>(byTime.Count);
            merged.AddRange(byTime.Values);
            merged.Sort((a, b) => a.Time.CompareTo(b.Time));
            return merged;
        }

        /// <summary>Update the forming candle. Updates the in-memory tail and — if a new candle was appended —
        /// triggers a disk write through <see cref="MergeSorted" />.</summary>
        public async Task UpdateLastCandleAsync(SymbolId symbolId, int timeframe, OHLCData candle, bool persist = true)
        {
            var key = GetCacheKey(symbolId, timeframe);
            var gate = GetWriteLock(key);

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Loading the tail here also makes the series resident, even when it was not in
                // memory before.
                var tail = new List<OHLCData>(GetOrLoadHotTail(symbolId, timeframe));

                bool committed = false;
                var toPersist = new List<OHLCData> { candle };
                if (tail.Count == 0)
                {
                    tail.Add(candle);
                    committed = true;
                }
                else
                {
                    var last = tail[tail.Count - 1];
                    // An update to the forming candle replaces it in place without being
                    // persisted.
                    if (candle.Time == last.Time)
                    {
                        tail[tail.Count - 1] = candle;
                    }
                    else if (candle.Time > last.Time)
                    {
                        tail.Add(candle);
                        toPersist.Insert(0, last);
                        committed = true;
                    }
                    else
                    {
                        // Rare: out-of-order update — replace the matching candle in the tail if present.
                        var idx = tail.FindIndex(c => c.Time == candle.Time);
                        // An older time that is not in the tail is dropped silently.
                        if (idx >= 0) tail[idx] = candle;
                    }
                }

                // Appends can push the tail one past HotTailSize. The oldest entries are dropped
                // to restore the cap.
                if (tail.Count > HotTailSize)
                    tail.RemoveRange(0, tail.Count - HotTailSize);

                _memoryCache[key] = tail;
                TouchLru(key);

                // Only flush to disk when a candle was appended (committed = true). Other updates stay memory-only.
                if (persist && committed)
                {
                    await Task.Run(() =>
                    {
                        var merged = MergeSorted(LoadFullFromDisk(symbolId, timeframe), toPersist);
                        WriteToDiskAtomic(symbolId, timeframe, merged);
                    }).ConfigureAwait(false);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>Merge the in-memory tail into the file on disk. No-op when the series isn't resident
        /// or its tail is empty.</summary>
        public async Task FlushAsync(SymbolId symbolId, int timeframe)
        {
            var key = GetCacheKey(symbolId, timeframe);
            // The tail is read again once the lock is held, so the merge uses the current list.
            if (!_memoryCache.TryGetValue(key, out var tail) || tail.Count == 0) return;

            var gate = GetWriteLock(key);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!_memoryCache.TryGetValue(key, out tail) || tail.Count == 0) return;
                await Task.Run(() =>
                {
                    // Memory candles win on equal time, so unpersisted live updates overwrite
                    // their disk copies.
                    var merged = MergeSorted(LoadFullFromDisk(symbolId, timeframe), tail);
                    WriteToDiskAtomic(symbolId, timeframe, merged);
                }).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        // ---------------------------------------------------------------
        // Stats & management
        // ---------------------------------------------------------------

        public async Task<int> GetCandleCountAsync(SymbolId symbolId, int timeframe)
        {
            return await Task.Run(() =>
            {
                // Count reflects what's ON DISK (full history), not just the hot tail.
                var f = LoadFileFromDisk(symbolId, timeframe);
                // The count comes from the file, so candles held only in memory are not counted.
                return f?.Candles?.Count ?? 0;
            }).ConfigureAwait(false);
        }

        public DateTime? GetLastCandleTime(SymbolId symbolId, int timeframe)
        {
            var key = GetCacheKey(symbolId, timeframe);
            if (_memoryCache.TryGetValue(key, out var hot) && hot.Count > 0)
                return hot[hot.Count - 1].Time;

            var file = LoadFileFromDisk(symbolId, timeframe);
            if (file?.Candles is { Count: > 0 } list)
                return new DateTime(list[^1].T, DateTimeKind.Unspecified);

            return null;
        }

        public Task<bool> HasGapAsync(SymbolId symbolId, int timeframe, DateTime currentTime)
        {
            // Treat "no cache" as a gap so the caller triggers a full fetch.
            var last = GetLastCandleTime(symbolId, timeframe);
            // A cached last candle a whole period or more before currentTime leaves candles missing.
            return Task.FromResult(last is null ||
                (currentTime - last.Value).TotalMinutes >= ChartingService.PeriodToMinutes(timeframe));
        }

        public void EvictFromMemory(SymbolId symbolId, int timeframe)
        {
            var key = GetCacheKey(symbolId, timeframe);
            _memoryCache.TryRemove(key, out _);
            // LRU bookkeeping is dropped too, so this key does not count toward MaxActiveKeys.
            ForgetLru(key);
        }

        public void EvictAllFromMemory()
        {
            _memoryCache.Clear();
            lock (_lruLock)
            {
                _lruList.Clear();
                _lruIndex.Clear();
            }
        }

        /// <summary>
        /// Administrative method — wipes the on-disk cache entirely, after evicting everything from memory.
        /// To only release memory, prefer <see cref="EvictAllFromMemory" />.
        /// </summary>
        public int ClearAllPersistedCaches()
        {
            // Memory is cleared first, so a resident tail cannot be served after its file is gone.
            EvictAllFromMemory();
            if (!Directory.Exists(_cacheDirectory)) return 0;

            int deleted = 0;
            // The trailing wildcard also matches leftover .tmp files.
            foreach (var file in Directory.EnumerateFiles(_cacheDirectory, "candles_*.json*"))
            {
                try { File.Delete(file); deleted++; }
                catch (Exception) { /* best-effort; file-in-use is not an error we care about here. */ }
            }
            return deleted;
        }

        public void ClearCache(SymbolId symbolId, int timeframe)
        {
            // Hard clear of one series; does NOT clear memory for other keys.
            EvictFromMemory(symbolId, timeframe);
            var path = GetCacheFilePath(symbolId, timeframe);
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>Returns (fileCount, totalBytes) across every *.json in the cache directory.</summary>
        public (int files, long bytes) GetCacheStats()
        {
            if (!Directory.Exists(_cacheDirectory)) return (0, 0);
            // Only *.json files are counted, so .tmp leftovers are excluded.
            var files = Directory.GetFiles(_cacheDirectory, "*.json");
            long bytes = 0;
            foreach (var f in files)
            {
                try { bytes += new FileInfo(f).Length; } catch { }
            }
            return (files.Length, bytes);
        }

        /// <summary>Rough in-memory footprint — count of resident series + total row count.</summary>
        public (int series, int rows) GetMemoryStats()
        {
            int rows = 0;
            // Rows are summed from the resident tails, each capped near HotTailSize.
            foreach (var kv in _memoryCache) rows += kv.Value.Count;
            return (_memoryCache.Count, rows);
        }
    }
}
