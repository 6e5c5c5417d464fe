/*
 * Builds the descriptive metadata for the StdDev indicator: its identity and category, four
 * calculation inputs, four style settings and one output line. The input names and defaults line
 * up with the keys and fallbacks that StdDevCalculator reads (Period 20, Shift 0, Method SMA,
 * Source Close). The output name matches the series key it writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Standard Deviation indicator definition
    /// </summary>
    public static class StdDevDefinition
    {
        /// <summary>
        /// Each call builds a fresh IndicatorDefinition; nothing is cached or shared between calls.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            // Type holds the same string as StdDevCalculator.IndicatorType.
            return new IndicatorDefinition
            {
                Type = "StdDev",
                DisplayName = "Standard Deviation",
                ShortName = "StdDev",
                Description = "Measures volatility by calculating the standard deviation of price from its moving average",
                Category = "Volatility",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new()
                    {
                        // Each input Name is the key the calculator looks up in InputValues. The
                        // MinValue/MaxValue bounds are only declared here, and StdDevCalculator
                        // itself does not check them. The Method and Source enum values are
                        // matched case-insensitively by the calculator's switch statements. SMA
                        // and Close both also serve as its fallback for unrecognised names.
                        Name = "Period",
                        DisplayName = "Period",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 20,
                        MinValue = 2,
                        MaxValue = 500,
                        Description = "Number of periods for standard deviation calculation",
                        Order = 1
                    },
                    new()
                    {
                        Name = "Shift",
                        DisplayName = "Shift",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 0,
                        MinValue = 0,
                        MaxValue = 100,
                        Description = "Horizontal shift of the indicator in bars",
                        Order = 2
                    },
                    new()
                    {
                        Name = "Method",
                        DisplayName = "MA Method",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "SMA",
                        EnumTypeName = "MAMethod",
                        EnumValues = new List<string> { "SMA", "EMA", "SMMA", "LWMA" },
                        Description = "Moving average method for calculation",
                        Order = 3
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
                        Order = 4
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new()
                    {
                        // None of the style entries is read by StdDevCalculator; they describe
                        // only how the line is shown.
                        Name = "LineColor",
                        DisplayName = "Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the standard deviation line",
                        Order = 1
                    },
                    new()
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the line",
                        Order = 2
                    },
                    new()
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 2,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the line",
                        Order = 3
                    },
                    new()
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
                    new()
                    {
                        // Matches the "StdDev" key that the calculator writes to instance.Series
                        // and to its cached results, which makes this the only series the
                        // calculator produces.
                        Name = "StdDev",
                        DisplayName = "Standard Deviation",
                        Order = 1
                    }
                }
            };
        }
    }
}
