/*
 * Builds the descriptive record for the Stochastic Oscillator: its identity and category, three
 * integer calculation inputs, eight style settings and two named outputs. Nothing here computes
 * values. Every call to Create returns a new IndicatorDefinition built from literals, so a caller
 * can change the returned object without affecting later calls. The Order numbers start at 1 and
 * count upward separately within the inputs, the styles and the outputs.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// A static holder with one factory method and no state, so nothing needs to be set up before
    /// calling Create.
    /// </summary>
    public static class StochasticDefinition
    {
        /// <summary>
        /// IsOverlay is false, so the definition declares itself as not drawn over the price
        /// series, which matches a value described as ranging from 0 to 100.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "Stochastic",
                DisplayName = "Stochastic Oscillator",
                ShortName = "Stoch",
                Description = "Momentum indicator comparing closing price to price range over time (0-100 range)",
                Category = "Momentum",
                IsOverlay = false,
                Inputs = new()
                {
                    new()
                    {
                        // All three inputs share the bounds 1 to 500; KPeriod defaults to 5, and
                        // DPeriod and Slowing default to 3. The calculators shown read inputs from
                        // InputValues by these Name strings and fall back to their own defaults,
                        // so any name or default changed here must also change in the calculator
                        // that reads it.
                        Name = "KPeriod",
                        DisplayName = "K Period",
                        Type = IndicatorInputType.Int,
                        DefaultValue = 5,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Period for %K calculation",
                        Order = 1
                    },
                    new()
                    {
                        Name = "DPeriod",
                        DisplayName = "D Period",
                        Type = IndicatorInputType.Int,
                        DefaultValue = 3,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Period for %D (signal) calculation",
                        Order = 2
                    },
                    new()
                    {
                        Name = "Slowing",
                        DisplayName = "Slowing",
                        Type = IndicatorInputType.Int,
                        DefaultValue = 3,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Slowing period for smoothing",
                        Order = 3
                    }
                },
                Styles = new()
                {
                    new()
                    {
                        // Each style entry uses IndicatorInputType for its kind: four colour
                        // choices, two line styles from the same four-value list, a width from 1
                        // to 10, and a visibility flag. The main line's default, LightSeaGreen, is
                        // the one extra item in its list. The other colour lists hold the ten base
                        // colours, and each list includes its own default.
                        Name = "MainLineColor",
                        DisplayName = "Main Line Color (%K)",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "LightSeaGreen",
                        EnumTypeName = "Color",
                        EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen"],
                        Description = "Color of the main (%K) line",
                        Order = 1
                    },
                    new()
                    {
                        Name = "SignalLineColor",
                        DisplayName = "Signal Line Color (%D)",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                        Description = "Color of the signal (%D) line",
                        Order = 2
                    },
                    new()
                    {
                        Name = "OverboughtColor",
                        DisplayName = "Overbought Level Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                        Description = "Color of the overbought level (80)",
                        Order = 3
                    },
                    new()
                    {
                        Name = "OversoldColor",
                        DisplayName = "Oversold Level Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                        Description = "Color of the oversold level (20)",
                        Order = 4
                    },
                    new()
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = ["Solid", "Dotted", "Dashed", "DashDot"],
                        Description = "Style of the main line",
                        Order = 5
                    },
                    new()
                    {
                        Name = "SignalLineStyle",
                        DisplayName = "Signal Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Dotted",
                        EnumTypeName = "LineStyle",
                        EnumValues = ["Solid", "Dotted", "Dashed", "DashDot"],
                        Description = "Style of the signal line",
                        Order = 6
                    },
                    new()
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Int,
                        DefaultValue = 2,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the lines",
                        Order = 7
                    },
                    new()
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Bool,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 8
                    }
                },
                Outputs = new()
                {
                    new()
                    {
                        // The outputs are named Main for %K and Signal for %D, with the short
                        // labels as DisplayName. The 80 and 20 levels mentioned in the style
                        // descriptions are only text and are not outputs.
                        Name = "Main",
                        DisplayName = "%K",
                        Order = 1
                    },
                    new()
                    {
                        Name = "Signal",
                        DisplayName = "%D",
                        Order = 2
                    }
                }
            };
        }
    }
}
