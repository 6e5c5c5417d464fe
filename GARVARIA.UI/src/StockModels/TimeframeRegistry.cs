using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot.Plottables;
using ScottPlot.Avalonia;
using Avalonia;
using GARVARIA.UI.Views.ToolWindow.Chart;
using GARVARIA.UI.Views.ToolsMenu;
namespace GARVARIA.UI.StockModels
{
    /// <summary>
    /// Lookups for timeframe display names and integer period values.
    /// </summary>
    public static class TimeframeRegistry
    {
        /// <summary>
        /// Returns the timeframe definitions sorted by SortWeight.
        /// </summary>
        public static IReadOnlyList<TimeframeDefinition> AllOrderedByDuration =>
            TimeframeManagerWindow.AllTimeframes.OrderBy(t => t.SortWeight).ToList();

        /// <summary>
        /// All Display Name labels for Toolbar buttons.
        /// </summary>
        public static IReadOnlyCollection<string> AllLabels =>
            TimeframeManagerWindow.AllTimeframes.Select(t => t.Title).ToList();

        /// <summary>
        /// Gets the TimeframeDefinition for the given integer Value.
        /// </summary>
        public static TimeframeDefinition? GetByPeriod(int period)
            => TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => t.Period == period);

        /// <summary>
        /// Gets the Toolbar Display Name for the given integer Value.
        /// </summary>
        public static string GetLabel(int period)
            => GetByPeriod(period)?.Title ?? "M1";

        /// <summary>
        /// Gets the detailed Display Description for the given integer Value.
        /// </summary>
        public static string GetDescription(int period)
            => GetByPeriod(period)?.Description ?? GetLabel(period);

        /// <summary>
        /// Gets the duration in minutes of the timeframe (sorting weight).
        /// </summary>
        public static int GetMinutes(int period)
            => GetByPeriod(period)?.SortWeight ?? 1;

        /// <summary>
        /// Gets the market data interval string (e.g., "1m", "5m", "1h", "1d", "1w").
        /// </summary>
        public static string GetIntervalString(int period)
        {
            // An unknown period falls back to one minute, matching GetLabel, GetMinutes and
            // GetAction.
            var tf = GetByPeriod(period);
            if (tf == null) return "1m";
            // SortWeight is treated as the duration in minutes.
            int min = tf.SortWeight;
            // Order matters: under 60 gives minutes, under 1440 whole hours (240 gives "4h", 90
            // truncates to "1h"), exact day, week and 30-day month get their own codes, any other
            // value is in minutes.
            return min switch
            {
                < 60 => $"{min}m",
                < 1440 => $"{min / 60}h",
                1440 => "1d",
                10080 => "1w",
                43200 => "1mn",
                _ => $"{min}m"
            };
        }

        /// <summary>
        /// Gets the market data interval in milliseconds.
        /// </summary>
        public static long GetIntervalMs(int period)
            => GetMinutes(period) * 60000L;

        /// <summary>
        /// Gets the ChartToolbarAction corresponding to this timeframe.
        /// </summary>
        public static ChartToolbarAction GetAction(int period)
            => GetByPeriod(period)?.Action ?? ChartToolbarAction.OneMinute;

        /// <summary>
        /// Gets the Value for a ChartToolbarAction.
        /// </summary>
        public static int GetPeriodFromAction(ChartToolbarAction action)
            => TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => t.Action == action)?.Period ?? -1;

        /// <summary>
        /// Gets the original Value for a toolbar button's Display Name label.
        /// </summary>
        public static int GetPeriodFromLabel(string? label)
        {
            // Blank labels and unmatched labels both return -1, as do unknown actions and minutes.
            if (string.IsNullOrWhiteSpace(label)) return -1;
            // Case is ignored, so "m5" matches "M5"; with duplicate titles the first in
            // AllTimeframes wins.
            return TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => string.Equals(t.Title, label, StringComparison.OrdinalIgnoreCase))?.Period ?? -1;
        }

        /// <summary>
        /// Gets the original Value by timeframe duration in minutes.
        /// </summary>
        public static int GetPeriodFromMinutes(int minutes)
            => TimeframeManagerWindow.AllTimeframes.FirstOrDefault(t => t.SortWeight == minutes)?.Period ?? -1;
    }
}
