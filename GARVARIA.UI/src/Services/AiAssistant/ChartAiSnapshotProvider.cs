using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services.AiAssistant;

/// <summary>
/// Builds the <see cref="ChartAiSnapshot"/> for the AI Assistant — the candles of whatever
/// chart is active right now.
///
/// The candles are read from the data service directly rather than through the chart's own
/// display copy, so every candle carries the time stored by the data pipeline.
///
/// Pure read of in-memory data; never throws (a failure just yields no chart context).
/// </summary>
public static class ChartAiSnapshotProvider
{
    /// <summary>How many of the loaded candles to send. Keeps the prompt bounded.</summary>
    private const int CandleWindow = 200;

    /// <summary>
    /// Capture the snapshot for the active chart, or null when there is no usable chart.
    /// The indicator list is left empty.
    ///
    /// <paramref name="fundamentalContext"/> is a pre-formatted string from the caller describing
    /// economic context for the traded currencies; a blank value is sent as no context.
    /// </summary>
    public static ChartAiSnapshot? TryCapture(string? fundamentalContext = null)
    {
        try
        {
            // Prefer the chart the user actually has focused (the MDI active child), and fall
            // back to the tab ViewModel when no chart window is open or focused.
            string? symbol = null;
            int timeframeMinutes = 0;
            try
            {
                (string symbolName, SymbolId symbolId, int timeframe)? mdi = MdiChartService.Instance.GetActiveChartSymbolInfo();
                if (mdi is { } m && !string.IsNullOrEmpty(m.symbolName))
                {
                    symbol = m.symbolName;
                    timeframeMinutes = m.timeframe;
                }
            }
            catch { /* MDI service unavailable — fall back below */ }

            // The tab fallback runs only when the active chart window gave no symbol, so a
            // window's timeframe is never mixed with a tab's symbol.
            if (string.IsNullOrEmpty(symbol))
            {
                try
                {
                    ViewModels.ChartTabViewModel? tab = ChartTabService.Instance.GetActiveChartTab();
                    if (tab is not null && !string.IsNullOrEmpty(tab.SymbolName))
                    {
                        symbol = tab.SymbolName;
                        timeframeMinutes = tab.Timeframe;
                    }
                }
                catch { /* fall through with no symbol */ }
            }

            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            // A zero or negative timeframe from either source is forced to one minute, so the data
            // lookup and the label both use M1.
            if (timeframeMinutes <= 0)
            {
                timeframeMinutes = 1;
            }

            // The chart sources give the program's period number (1 = M1 .. 5 = H1 ..); the data
            // service is keyed by it, the snapshot carries minutes.
            int period = timeframeMinutes;
            timeframeMinutes = GARVARIA.UI.StockModels.TimeframeRegistry.GetMinutes(period);

            // Read the data service directly rather than the chart's display copy.
            System.Collections.Generic.List<OHLCData>? rawCandles =
                App.Services?.GetService<ChartDataService>()?.GetChartData(symbol, period);
            // An empty series is treated like no chart, so the model never receives a snapshot
            // with zero candles.
            if (rawCandles is null || rawCandles.Count == 0)
            {
                return null;
            }

            // Keep the most recent window. Candles are oldest→newest, so take the tail.
            int start = Math.Max(0, rawCandles.Count - CandleWindow);
            // Capacity is the exact tail length: 350 loaded candles give start 150 and 200
            // entries, while 120 loaded give start 0 and all 120.
            var candles = new System.Collections.Generic.List<ChartAiCandle>(rawCandles.Count - start);
            for (int i = start; i < rawCandles.Count; i++)
            {
                OHLCData c = rawCandles[i];
                // Treat the stored time as local and normalise it to UTC.
                DateTime timeUtc = DateTime.SpecifyKind(c.Time, DateTimeKind.Local).ToUniversalTime();
                // Volume is always sent as zero, whatever the data service holds.
                candles.Add(new ChartAiCandle(timeUtc, c.Open, c.High, c.Low, c.Close, Volume: 0));
            }

            // Digits are the chart symbol's (USDJPY 3, XAUUSD 2); 5 while the symbol isn't cached.
            return new ChartAiSnapshot
            {
                SymbolName = symbol,
                TimeframeMinutes = timeframeMinutes,
                TimeframeLabel = FormatTimeframe(timeframeMinutes),
                Digits = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbolByName(symbol)?.Digits ?? 5,
                Candles = candles,
                Indicators = Array.Empty<ChartAiIndicator>(),
                FundamentalContext = string.IsNullOrWhiteSpace(fundamentalContext) ? null : fundamentalContext,
            };
        }
        catch
        {
            return null; // a missing chart context must not break sending a message
        }
    }

    /// <summary>
    /// Values not in the table fall back to a minute count, for example 7 gives "7m"; zero or
    /// negative gives "?".
    /// </summary>
    private static string FormatTimeframe(int minutes) => minutes switch
    {
        1 => "M1",
        2 => "M2",
        3 => "M3",
        4 => "M4",
        5 => "M5",
        6 => "M6",
        10 => "M10",
        12 => "M12",
        15 => "M15",
        20 => "M20",
        30 => "M30",
        60 => "H1",
        120 => "H2",
        180 => "H3",
        240 => "H4",
        360 => "H6",
        480 => "H8",
        720 => "H12",
        900 => "H15",
        1200 => "H20",
        1440 => "D1",
        10080 => "W1",
        43200 => "MN1",
        _ when minutes > 0 => $"{minutes}m",
        _ => "?",
    };
}
