/*
 * Computes the Relative Strength Index of a chosen price source with Wilder smoothing, and keeps
 * enough state to extend the result when candles are appended. CalculateIncremental extracts the
 * source series. It then either runs CalculateRSIFull over all of it or, when
 * CanCalculateIncrementally and its own Length, Source and growth checks pass, copies the cached
 * series and continues from the stored average gain and loss. Either way it saves the list, both
 * averages, the inputs and the last candle in a new state, and writes the list to instance.Series
 * under "RSI". RsiDefinition describes the same indicator's inputs, styles and single output.
 */
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Optimized RSI calculator with proper caching and state management
    /// </summary>
    public class RsiCalculator : IIndicatorCalculatorEnhanced
    {
        /// <summary>
        /// This string is also the Type in RsiDefinition and the key under which results go into
        /// Series and CachedResults.
        /// </summary>
        public string IndicatorType => "RSI";

        /// <summary>
        /// Calculate RSI in full mode
        /// </summary>
        public List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance)
        {
            // Passing null state makes CanCalculateIncrementally return false, so this is always a
            // full pass, and the produced state is discarded.
            var result = CalculateIncremental(ohlcData, instance, null, out _);
            instance.Series["RSI"] = result;
            return result;
        }

        /// <summary>
        /// Calculate RSI incrementally when possible
        /// </summary>
        public List<(DateTime Time, double? Value)> CalculateIncremental(List<OHLCData> ohlcData, IndicatorInstance instance, IndicatorCalculationState previousState, out IndicatorCalculationState newState)
        {
            var perfWatch = System.Diagnostics.Stopwatch.StartNew();
            // A missing Length falls back to 14, the definition's default; Convert.ToInt32 also
            // accepts a numeric string.
            int length = Convert.ToInt32(instance.InputValues.GetValueOrDefault("Length", 14));
            // A missing or null Source becomes "Close". The string is kept as given, so the state
            // comparison below is case-sensitive while ExtractSourceData is not: "close" after
            // "Close" forces a full pass.
            var source = instance.InputValues.GetValueOrDefault("Source", "Close")?.ToString() ?? "Close";

            // Extract source data
            var sourceData = ExtractSourceData(ohlcData, source);
            
            List<(DateTime Time, double? Value)> result;
            // Whichever branch runs sets both averages, and they are then saved in the new state;
            // a full pass on too little data leaves them at zero.
            double avgGain = 0;
            double avgLoss = 0;

            // Check if incremental calculation is possible
            if (CanCalculateIncrementally(ohlcData, previousState) && previousState.CandleCount > length && ohlcData.Count > previousState.CandleCount
                && IndicatorStateValue.ToInt32(previousState.StateData["Length"]) == length
                && previousState.StateData.TryGetValue("Source", out var prevSource) && prevSource?.ToString() == source)
            {
                // Use incremental calculation
                result = new List<(DateTime Time, double? Value)>(previousState.CachedResults["RSI"]);
                
                // Get previous average gain and loss from state data
                var stateValues = previousState.StateData;
                // CanCalculateIncrementally already required both keys, so this check holds on
                // this path.
                if (stateValues.ContainsKey("AvgGain") && stateValues.ContainsKey("AvgLoss"))
                {
                    avgGain = stateValues["AvgGain"] is System.Text.Json.JsonElement gainElement ? gainElement.GetDouble() : Convert.ToDouble(stateValues["AvgGain"]);
                    avgLoss = stateValues["AvgLoss"] is System.Text.Json.JsonElement lossElement ? lossElement.GetDouble() : Convert.ToDouble(stateValues["AvgLoss"]);
                }
                
                // Only bars after the previously cached ones are computed. The cached prefix is
                // kept as is because the old last candle was checked to match.
                var startIndex = previousState.CandleCount;
                var endIndex = ohlcData.Count;

                // Calculate only new RSI values
                for (int i = startIndex; i < endIndex; i++)
                {
                    // Index 0 has no previous price to take a change from.
                    if (i == 0)
                    {
                        result.Add((ohlcData[i].Time, null));
                        continue;
                    }

                    // Each new bar contributes one change from the previous source value;
                    // sourceData spans the whole series, so i - 1 is a valid index for every i of
                    // at least 1.
                    var change = sourceData[i] - sourceData[i - 1];
                    // Gain and loss are both non-negative; a flat bar adds zero to each, which
                    // still decays both averages.
                    var gain = change > 0 ? change : 0;
                    var loss = change < 0 ? Math.Abs(change) : 0;

                    // Positions up to length stay null. On this path startIndex is already above
                    // length, so every new bar reaches the smoothing step.
                    if (i <= length)
                    {
                        result.Add((ohlcData[i].Time, null));
                        continue;
                    }

                    // Update EMA-style average
                    avgGain = ((avgGain * (length - 1)) + gain) / length;
                    // Wilder smoothing keeps (length - 1)/length of the old average and adds
                    // 1/length of the new value. With length 14, old avgGain 1.0 and gain 2.4:
                    // (1.0 × 13 + 2.4) / 14 = 1.1.
                    avgLoss = ((avgLoss * (length - 1)) + loss) / length;
                    
                    // With no average loss, RS is set to 100 rather than dividing by zero, so RSI
                    // becomes 100 - 100/101 ≈ 99.01, not exactly 100. When both averages are zero
                    // the same rule applies.
                    var currentRs = avgLoss == 0 ? 100 : avgGain / avgLoss;
                    // RSI = 100 - 100/(1 + RS); for avgGain 1.1 and avgLoss 0.55, RS = 2 and RSI ≈
                    // 66.67.
                    var currentRsi = 100 - (100 / (1 + currentRs));

                    result.Add((ohlcData[i].Time, currentRsi));
                }

                perfWatch.Stop();
            }
            else
            {
                // Full calculation
                var fullResult = CalculateRSIFull(sourceData, length, out avgGain, out avgLoss);
                // fullResult holds one entry per source value, and sourceData was projected from
                // ohlcData, so index i pairs each value with its own candle's time.
                result = new List<(DateTime Time, double? Value)>();
                
                for (int i = 0; i < ohlcData.Count; i++)
                {
                    result.Add((ohlcData[i].Time, fullResult[i]));
                }

                perfWatch.Stop();
            }

            // Create new state
            newState = new IndicatorCalculationState
            {
                CandleCount = ohlcData.Count,
                LastCandleTime = ohlcData.Count > 0 ? ohlcData.Last().Time : default,
                CachedResults = new Dictionary<string, List<(DateTime, double?)>>
                {
                    // The same list is stored in the state, assigned to Series and returned. A
                    // later incremental run copies it before appending, so this list is not
                    // extended in place.
                    ["RSI"] = result
                },
                StateData = new Dictionary<string, object>
                {
                    ["AvgGain"] = avgGain,
                    ["AvgLoss"] = avgLoss,
                    ["Length"] = length,
                    ["Source"] = source,
                    ["LastCandle"] = IndicatorStateValue.LastCandle(ohlcData)
                }
            };

            // Update instance series with calculated values
            instance.Series["RSI"] = result;
            
            return result;
        }

        /// <summary>
        /// Check if incremental calculation is possible
        /// </summary>
        public bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState previousState)
        {
            // A null state, which Calculate always passes, or a state without an RSI cache rules
            // out the fast path.
            if (previousState == null || !previousState.CachedResults.ContainsKey("RSI"))
                return false;

            // Check if we have required state data
            if (!previousState.StateData.ContainsKey("AvgGain") || !previousState.StateData.ContainsKey("AvgLoss"))
                return false;

            // A run that ended before its first full window left no averages to continue from.
            if (previousState.CandleCount <= IndicatorStateValue.ToInt32(previousState.StateData["Length"]))
                return false;

            // Check if we have new candles
            var newCandleCount = ohlcData.Count;
            var previousCandleCount = previousState.CandleCount;
            
            // Any number of added bars is accepted. A shrinking series, or another candle or other
            // prices at the old last place, forces a full pass. Length and Source are compared by
            // CalculateIncremental.
            if (newCandleCount < previousCandleCount)
                return false; // Timeframe change or data reset
            // Comparing the time at the old last index catches bars inserted or replaced before
            // it, which a count check alone would miss.
            if (previousCandleCount > 0 && ohlcData[previousCandleCount - 1].Time != previousState.LastCandleTime)
                return false; // Data replaced
            if (!IndicatorStateValue.SameLastCandle(ohlcData, previousState))
                return false; // Last candle changed
                
            // This is also true when the counts are equal; CalculateIncremental then still takes a
            // full pass, because it additionally needs more candles than before.
            return true;
        }

        /// <summary>
        /// Extract source data from OHLC data
        /// </summary>
        private List<double> ExtractSourceData(List<OHLCData> ohlcData, string source)
        {
            // Matching ignores case, and any unrecognised name falls back to Close. For High 12,
            // Low 8, Close 11: typical = 31/3 ≈ 10.33, weighted counts Close twice to give 42/4 =
            // 10.5, and median = 10.
            return source.ToLower() switch
            {
                "open" => ohlcData.Select(c => c.Open).ToList(),
                "high" => ohlcData.Select(c => c.High).ToList(),
                "low" => ohlcData.Select(c => c.Low).ToList(),
                "close" => ohlcData.Select(c => c.Close).ToList(),
                "typical" => ohlcData.Select(c => (c.High + c.Low + c.Close) / 3).ToList(),
                "weighted" => ohlcData.Select(c => (c.High + c.Low + c.Close + c.Close) / 4).ToList(),
                "median" => ohlcData.Select(c => (c.High + c.Low) / 2).ToList(),
                _ => ohlcData.Select(c => c.Close).ToList()
            };
        }

        /// <summary>
        /// Calculate RSI in full mode
        /// </summary>
        private List<double?> CalculateRSIFull(List<double> data, int period, out double finalAvgGain, out double finalAvgLoss)
        {
            var result = new List<double?>();
            finalAvgGain = 0;
            finalAvgLoss = 0;
            
            // Fewer than period + 1 values give no complete window of period changes, so every
            // entry is null and both averages stay zero; exactly period + 1 values yield a single
            // RSI.
            if (data.Count < period + 1)
            {
                // Not enough data, add nulls
                for (int i = 0; i < data.Count; i++)
                    result.Add(null);
                return result;
            }

            // Calculate price changes
            var gains = new List<double>();
            var losses = new List<double>();

            // gains[k] and losses[k] describe the move from data[k] to data[k + 1], so these lists
            // are one shorter than data.
            for (int i = 1; i < data.Count; i++)
            {
                var change = data[i] - data[i - 1];
                gains.Add(change > 0 ? change : 0);
                losses.Add(change < 0 ? Math.Abs(change) : 0);
            }

            // Add nulls for the warm-up period
            for (int i = 0; i < period; i++)
                result.Add(null);

            // Calculate first average gain and loss using SMA
            var avgGain = 0.0;
            var avgLoss = 0.0;
            
            // The first average is a plain mean of the first period changes. It lands at result
            // index period, after the period nulls, which keeps result aligned with data.
            for (int i = 0; i < period; i++)
            {
                avgGain += gains[i];
                avgLoss += losses[i];
            }
            
            avgGain /= period;
            avgLoss /= period;

            // Calculate first RSI
            var rs = avgLoss == 0 ? 100 : avgGain / avgLoss;
            var rsi = 100 - (100 / (1 + rs));
            // With period 3 and data 10, 11, 10, 12: gains 1, 0, 2 and losses 0, 1, 0 give
            // averages 1 and 1/3, RS 3 and RSI 75, so the result is null, null, null, 75.
            result.Add(rsi);

            // Calculate remaining RSI values using EMA-style smoothing
            for (int i = period; i < gains.Count; i++)
            {
                // Change i belongs to data index i + 1, so each pass appends the RSI for the next
                // bar, and the list ends with exactly data.Count entries.
                avgGain = ((avgGain * (period - 1)) + gains[i]) / period;
                avgLoss = ((avgLoss * (period - 1)) + losses[i]) / period;

                rs = avgLoss == 0 ? 100 : avgGain / avgLoss;
                rsi = 100 - (100 / (1 + rs));
                result.Add(rsi);
            }

            // Capture final state values
            finalAvgGain = avgGain;
            // An incremental run resumes from these final averages, so they describe the last bar
            // in data.
            finalAvgLoss = avgLoss;

            return result;
        }
    }

    /// <summary>
    /// RSI indicator definition
    /// </summary>
    public static class RsiDefinition
    {
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "RSI",
                DisplayName = "Relative Strength Index",
                ShortName = "RSI",
                Description = "Momentum oscillator that measures the speed and magnitude of price changes (0-100 range)",
                Category = "Momentum",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new()
                    {
                        // Length and Source are the keys CalculateIncremental reads, and their
                        // defaults of 14 and Close match the fallbacks there. ExtractSourceData
                        // matches every listed Source value after lowercasing.
                        Name = "Length",
                        DisplayName = "Length",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 14,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Number of periods for RSI calculation",
                        Order = 1
                    },
                    new()
                    {
                        Name = "Source",
                        DisplayName = "Source",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Close",
                        EnumTypeName = "PriceSource",
                        EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                        Description = "Price data to use for calculation",
                        Order = 2
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new()
                    {
                        // The upper and lower band levels of 70 and 30 appear only in these
                        // descriptions; the calculator produces the RSI series alone.
                        Name = "RSILineColor",
                        DisplayName = "RSI Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Purple",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the RSI line",
                        Order = 1
                    },
                    new()
                    {
                        Name = "UpperBandColor",
                        DisplayName = "Upper Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the upper band (overbought level at 70)",
                        Order = 2
                    },
                    new()
                    {
                        Name = "LowerBandColor",
                        DisplayName = "Lower Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the lower band (oversold level at 30)",
                        Order = 3
                    },
                    new()
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the RSI line",
                        Order = 4
                    },
                    new()
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 2,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the RSI line",
                        Order = 5
                    },
                    new()
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 6
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new()
                    {
                        // RSI is the only output and the key the calculator writes in Series.
                        Name = "RSI",
                        DisplayName = "RSI",
                        Order = 1
                    }
                }
            };
        }
    }
}
