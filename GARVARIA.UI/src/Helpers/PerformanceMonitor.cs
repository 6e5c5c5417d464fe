using System.Diagnostics;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// PERF: Helper class for timing operations. Collects statistics but doesn't log by default.
/// </summary>
public static class PerformanceMonitor
{
    /// <summary>
    /// Stopwatches and measurement lists are keyed by operation name and always created together in
    /// Start.
    /// </summary>
    private static readonly Dictionary<string, Stopwatch> _timers = new();
    private static readonly Dictionary<string, List<long>> _measurements = new();
    private static readonly object _lock = new();

    /// <summary>
    /// Start timing an operation
    /// </summary>
    public static void Start(string operation)
    {
        lock (_lock)
        {
            // A repeated Start restarts the same stopwatch, discarding any unfinished timing.
            if (!_timers.ContainsKey(operation))
            {
                _timers[operation] = new Stopwatch();
                _measurements[operation] = new List<long>();
            }
            _timers[operation].Restart();
        }
    }

    /// <summary>
    /// Stop timing and record measurement
    /// </summary>
    public static void Stop(string operation)
    {
        lock (_lock)
        {
            if (_timers.TryGetValue(operation, out var timer))
            {
                timer.Stop();
                // Whole milliseconds, so work under 1 ms records as 0.
                _measurements[operation].Add(timer.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Compute average, max and min time for an operation (not logged by default)
    /// </summary>
    public static void LogStats(string operation)
    {
        lock (_lock)
        {
            if (_measurements.TryGetValue(operation, out var list) && list.Count > 0)
            {
                // Results are discarded; the call only walks the data under the lock.
                _ = list.Average();
                _ = list.Max();
                _ = list.Min();
            }
        }
    }

    /// <summary>
    /// Reset all measurements for an operation
    /// </summary>
    public static void Reset(string operation)
    {
        lock (_lock)
        {
            if (_measurements.ContainsKey(operation))
            {
                // Only the samples are cleared; the stopwatch stays so Stop still records.
                _measurements[operation].Clear();
            }
        }
    }

    /// <summary>
    /// Clear all measurements
    /// </summary>
    public static void ResetAll()
    {
        lock (_lock)
        {
            _measurements.Clear();
            // Timers go too, so a Stop without a fresh Start records nothing.
            _timers.Clear();
        }
    }
}
