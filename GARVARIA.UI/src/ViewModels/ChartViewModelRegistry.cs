/*
 * Keeps one process-wide map from symbol name to the chart view models showing it and forwards
 * ticks to them. Register and Unregister edit the map under a single lock. DispatchTick copies the
 * symbol's list under that lock and then calls ApplyRealTick on each chart outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.Chart;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Which open charts show which symbol, so Market Watch can hand each live tick to the charts of
/// its symbol (case-insensitive).
/// </summary>
public sealed class ChartViewModelRegistry
{
    public static ChartViewModelRegistry Instance { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Keys compare ordinally ignoring case, so "eurusd" and "EURUSD" share one list.
    /// </summary>
    private readonly Dictionary<string, List<StockChartViewModel>> _bySymbol = new(StringComparer.OrdinalIgnoreCase);

    private ChartViewModelRegistry() { }

    public int TotalRegisteredCount
    {
        get { lock (_lock) return _bySymbol.Values.Sum(l => l.Count); }
    }

    public void Register(string symbol, StockChartViewModel vm)
    {
        if (string.IsNullOrEmpty(symbol) || vm == null)
            return;
        lock (_lock)
        {
            if (!_bySymbol.TryGetValue(symbol, out var list))
                _bySymbol[symbol] = list = new List<StockChartViewModel>();
            // A chart registered twice for a symbol is stored once, so it gets each tick once.
            if (!list.Contains(vm))
                list.Add(vm);
        }
    }

    public void Unregister(string symbol, StockChartViewModel vm)
    {
        if (string.IsNullOrEmpty(symbol) || vm == null)
            return;
        lock (_lock)
        {
            // A symbol's emptied list is removed, so HasRegisteredCharts returns false once its
            // last chart leaves.
            if (_bySymbol.TryGetValue(symbol, out var list) && list.Remove(vm) && list.Count == 0)
                _bySymbol.Remove(symbol);
        }
    }

    public bool HasRegisteredCharts(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
            return false;
        lock (_lock)
            return _bySymbol.ContainsKey(symbol);
    }

    public void DispatchTick(string symbol, double bid, double ask, int digits, DateTime time)
    {
        StockChartViewModel[] targets;
        lock (_lock)
        {
            if (string.IsNullOrEmpty(symbol) || !_bySymbol.TryGetValue(symbol, out var list))
                return;
            // The snapshot lets ApplyRealTick run without the lock, and a handler that registers
            // or unregisters does not change the array being iterated.
            targets = list.ToArray();
        }
        foreach (var vm in targets)
            vm.ApplyRealTick(symbol, bid, ask, digits, time);
    }
}
