/*
 * Describes the moving-average indicator for the rest of the program: its type key, its inputs
 * with defaults and ranges, one declared output and the style settings of the main line. The input
 * names and defaults are the keys and fallbacks that MovingAverageCalculator reads from the
 * instance input values. Level lines are not declared as outputs, because the calculator names
 * them at run time.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Moving Average indicator definition with all configuration options
    /// </summary>
    public static class MovingAverageDefinition
    {
        /// <summary>
        /// Builds a new definition object on every call, so callers never share its lists.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            // Type must equal the calculator's IndicatorType, "MovingAverage", for the two to be
            // paired. IsOverlay true places the line over the price chart, since its values are on
            // the price scale.
            return new IndicatorDefinition
            {
                Type = "MovingAverage",
                DisplayName = "Moving Average",
                ShortName = "MA",
                Description = "Moving Average - average price over a specified period with multiple calculation methods",
                Category = "Trend",
                IsOverlay = true,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // Each Name is the key the calculator looks up: "Length" becomes the
                        // period, with a fallback of 20. Method and Source values are strings that
                        // the calculator parses with Enum.Parse, so each entry in EnumValues has
                        // to match a MAMethod or PriceSource member name exactly. Shift allows
                        // moves of up to 100 bars in either direction. The Levels default is an
                        // empty list, which makes the calculator draw only the main line.
                        Name = "Length",
                        DisplayName = "Period",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 20,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Number of periods to average",
                        Order = 1
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "Method",
                        DisplayName = "MA Method",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "SMA",
                        EnumTypeName = nameof(MAMethod),
                        EnumValues = new List<string> { "SMA", "EMA", "SMMA", "LWMA" },
                        Description = "Moving Average calculation method (SMA=Simple, EMA=Exponential, SMMA=Smoothed, LWMA=Linear Weighted)",
                        Order = 2
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "Source",
                        DisplayName = "Source",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Close",
                        EnumTypeName = nameof(PriceSource),
                        EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                        Description = "Price data to use for calculation",
                        Order = 3
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "Shift",
                        DisplayName = "Shift",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 0,
                        MinValue = -100,
                        MaxValue = 100,
                        Description = "Horizontal shift in bars (positive = forward/right, negative = backward/left)",
                        Order = 4
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "Levels",
                        DisplayName = "Levels",
                        Type = IndicatorInputType.IndicatorLevelList,
                        DefaultValue = new List<Domain.Models.Indicators.IndicatorLevel>(),
                        Description = "Additional MA lines with different periods (e.g., +10 for MA30 when base is MA20)",
                        Order = 5
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition
                    {
                        // The only declared output is "MA", the key under which the calculator
                        // stores the main line. Its DefaultStyles keys match the Name values of
                        // the style definitions below.
                        Name = "MA",
                        DisplayName = "Moving Average",
                        Description = "Main Moving Average line",
                        Order = 1,
                        DefaultStyles = new Dictionary<string, object>
                        {
                            { "LineColor", "Blue" },
                            { "LineStyle", "Solid" },
                            { "LineWidth", 2 }
                        }
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // The style settings apply to the main line only. Their defaults (Blue,
                        // Solid, width 2) are the same as the output DefaultStyles above.
                        Name = "LineColor",
                        DisplayName = "Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the main MA line",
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
                        Description = "Style of the main MA line",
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
                        Description = "Width of the main MA line",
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
                }
            };
        }
    }
}
