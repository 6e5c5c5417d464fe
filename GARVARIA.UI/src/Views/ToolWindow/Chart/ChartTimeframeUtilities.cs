using System;
using GARVARIA.UI.StockModels;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Timeframe helpers for the chart controller.
/// </summary>
public static class ChartTimeframeUtilities
{
    /// <summary>
    /// Candles to load for a period code: about two weeks of bars, at least the data service's
    /// default of 500 and at most 2000. For example M1 gives 2000, M15 gives 1344, H1 and above 500.
    /// </summary>
    public static int GetRecommendedCandleCount(int period)
    {
        int minutes = Math.Max(1, TimeframeRegistry.GetMinutes(period));
        return Math.Clamp(14 * 24 * 60 / minutes, 500, 2000);
    }
}
