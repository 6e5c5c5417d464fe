/*
 * Builds the description of the Relative Vigor Index indicator: its identity, one integer input,
 * six style settings and two named outputs. Create returns a newly built IndicatorDefinition on
 * each call, so a caller changing the returned object does not affect other callers. The input
 * name and the output names are the same strings RelativeVigorIndexCalculator reads from
 * InputValues and writes to Series, so renaming any of them here must be matched there.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Relative Vigor Index indicator definition
    /// </summary>
    public static class RelativeVigorIndexDefinition
    {
        public static IndicatorDefinition Create()
        {
            // Type carries the same string the calculator returns from IndicatorType.
            return new IndicatorDefinition
            {
                Type = "RelativeVigorIndex",
                DisplayName = "Relative Vigor Index",
                ShortName = "RVI",
                Description = "Measures the conviction of a trend by comparing closing price to trading range",
                Category = "Momentum",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new()
                    {
                        // The calculator reads this exact key and also falls back to 10, matching
                        // DefaultValue. It emits nulls only until the series has more than Period
                        // + 8 candles, so with Period 10 at least 19 candles are needed before any
                        // RVI value appears.
                        Name = "Period",
                        DisplayName = "Period",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 10,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Number of periods for RVI calculation",
                        Order = 1
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new()
                    {
                        // Style entries only describe presentation; the calculator reads no style
                        // value. Both colour lists carry the same ten names, and each DefaultValue
                        // is one of them.
                        Name = "RVILineColor",
                        DisplayName = "RVI Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the RVI line",
                        Order = 1
                    },
                    new()
                    {
                        Name = "SignalLineColor",
                        DisplayName = "Signal Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the signal line",
                        Order = 2
                    },
                    new()
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the RVI line",
                        Order = 3
                    },
                    new()
                    {
                        Name = "SignalLineStyle",
                        DisplayName = "Signal Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the signal line",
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
                        Description = "Width of the lines",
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
                        // RVI and Signal are the two keys the calculator fills in instance.Series
                        // and in its cached results. Signal is the 1-2-2-1 weighted average of the
                        // last four RVI values, divided by 6.
                        Name = "RVI",
                        DisplayName = "RVI",
                        Order = 1
                    },
                    new()
                    {
                        Name = "Signal",
                        DisplayName = "Signal",
                        Order = 2
                    }
                }
            };
        }
    }
}
