/*
 * Describes the ATR indicator to the rest of the program as data: its type key, display texts, one
 * integer Length input, four style entries and one output named ATR. The type key, the Length
 * default and the output name repeat literals that AtrCalculator reads and writes, so changing one
 * side alone leaves them out of step.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;


    public static class AtrDefinition
    {
        /// <summary>
        /// Builds a new definition object with new lists on each call, so a caller that edits the
        /// returned lists does not affect later calls.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "ATR",
                DisplayName = "Average True Range",
                ShortName = "ATR",
                Description = "Measures market volatility by decomposing the entire range of price movement",
                Category = "Volatility",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // AtrCalculator reads this same key from InputValues and falls back to 14
                        // when it is absent, matching DefaultValue. At the lowest declared value,
                        // 1, the calculator leaves index 0 null, sets index 1 to the true range of
                        // candle 1, and each later smoothed value ((prev * 0) + TR) / 1 equals
                        // that candle's true range.
                        Name = "Length",
                        DisplayName = "Length",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 14,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Number of periods for ATR calculation",
                        Order = 1
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // Style entries describe appearance only; AtrCalculator reads none of
                        // them.
                        Name = "ATRLineColor",
                        DisplayName = "ATR Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the ATR line",
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the ATR line",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 2,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the ATR line",
                        Order = 3
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 4
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition
                    {
                        // Must equal the "ATR" key AtrCalculator uses for instance.Series and its
                        // cached results.
                        Name = "ATR",
                        DisplayName = "ATR",
                        Order = 1
                    }
                }
            };
        }
    }
