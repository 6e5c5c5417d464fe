using System;
using System.Collections.Concurrent;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Chart settings kept per symbol for the life of the process (today the chart type).
/// </summary>
public sealed class ChartSymbolSettings
{
    public ChartDisplayType ChartType { get; set; } = ChartDisplayType.Candlestick;
}

/// <summary>
/// Per-symbol chart settings shared by every chart controller, so a symbol keeps its chart type
/// across timeframe switches and live updates. Symbol names are compared without case.
/// </summary>
public sealed class ChartStateManager
{
    public static ChartStateManager Instance { get; } = new();

    private readonly ConcurrentDictionary<string, ChartSymbolSettings> _settings = new(StringComparer.OrdinalIgnoreCase);

    private ChartStateManager()
    {
    }

    /// <summary>
    /// The symbol's settings; a symbol seen for the first time gets the defaults (candlesticks).
    /// </summary>
    public ChartSymbolSettings GetSettings(string? symbol)
        => _settings.GetOrAdd(symbol ?? string.Empty, _ => new ChartSymbolSettings());

    public ChartDisplayType GetChartType(string? symbol) => GetSettings(symbol).ChartType;

    public void SetChartType(string? symbol, ChartDisplayType chartType) => GetSettings(symbol).ChartType = chartType;
}
