using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GARVARIA.UI.Services.AiAssistant
{
    /// <summary>
    /// Flat, serialisation-friendly snapshot of what the AI can see about the chart.
    /// </summary>
    public sealed class ChartAiSnapshot
    {
        /// <summary>Symbol name as the user sees it (e.g. "EURUSD").</summary>
        public string SymbolName { get; init; } = string.Empty;

        /// <summary>Timeframe label, same string the chart toolbar shows (e.g. "H1").</summary>
        public string TimeframeLabel { get; init; } = string.Empty;

        /// <summary>Timeframe in minutes — kept for downstream logic that needs a number.</summary>
        public int TimeframeMinutes { get; init; }

        /// <summary>Symbol's native quote precision (e.g. 5 for EURUSD, 2 for JP225).</summary>
        public int Digits { get; init; }

        /// <summary>Most recent OHLC bars, oldest first.</summary>
        public IReadOnlyList<ChartAiCandle> Candles { get; init; } = Array.Empty<ChartAiCandle>();

        /// <summary>Per-indicator metadata + last N values. Empty list when no overlay is enabled.</summary>
        public IReadOnlyList<ChartAiIndicator> Indicators { get; init; }
            = new ReadOnlyCollection<ChartAiIndicator>(new List<ChartAiIndicator>());

        /// <summary>
        /// Optional fundamental context string sourced from the platform's news ticker.
        /// </summary>
        public string? FundamentalContext { get; init; }
    }

    /// <summary>
    /// One bar of the chart as the AI prompt lists it (time in UTC).
    /// </summary>
    public sealed record ChartAiCandle(DateTime TimeUtc, double Open, double High, double Low, double Close, double Volume);

    /// <summary>
    /// Describes one indicator. The prompt shows ShortName, Parameters and RecentValues. Name is
    /// not used there.
    /// </summary>
    public sealed class ChartAiIndicator
    {
        public string Name { get; init; } = string.Empty;
        public string ShortName { get; init; } = string.Empty;
        /// <summary>
        /// The default empty dictionary means the parameter brackets are left out of the prompt.
        /// </summary>
        public IReadOnlyDictionary<string, string> Parameters { get; init; }
            = new Dictionary<string, string>();
        /// <summary>
        /// Only the first 12 values reach the prompt.
        /// </summary>
        public IReadOnlyList<double> RecentValues { get; init; } = Array.Empty<double>();
    }
}
