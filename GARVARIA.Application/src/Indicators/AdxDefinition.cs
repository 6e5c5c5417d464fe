/*
 * Builds the metadata for the ADX indicator: one integer Period input, six style settings and
 * three output lines, returned as a new object on each call. Its names line up with AdxCalculator.
 * The calculator's IndicatorType is also ADX, it reads the input under the key Period with the
 * same default of 14, and it fills series under the keys ADX, PDI and NDI that the outputs list
 * names.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class AdxDefinition
    {
        /// <summary>
        /// Nothing is computed. The definition only describes names, defaults, ranges and the
        /// display Order of each entry.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            // Color is set separately for each line, while LineStyle, LineWidth and IsVisible are
            // single entries that describe all three lines together.
            return new IndicatorDefinition
            {
                Type = "ADX",
                DisplayName = "ADX",
                ShortName = "ADX",
                Description = "Average Directional Movement Index - measures trend strength and direction",
                Category = "Trend",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // Period is bounded to 1 through 500 with a default of 14. The calculator
                        // sums plainly over the first 2*Period-1 candles after index 0, so at the
                        // default the first ADX value is at index 28, and at the maximum of 500 it
                        // is at index 1000.
                        Name = "Period",
                        DisplayName = "Period",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 14,
                        MinValue = 1,
                        MaxValue = 500,
                        Description = "Number of periods for ADX calculation",
                        Order = 1
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // Each of the three lines has its own color entry, and all three offer the
                        // same thirteen color names. Each default (LightSeaGreen, YellowGreen,
                        // Wheat) is one of the three names listed after the basic ten, so the
                        // three lines start in different colors.
                        Name = "ADXLineColor",
                        DisplayName = "ADX Line Color",
                        Type = IndicatorInputType.Color,
                        DefaultValue = "LightSeaGreen",
                        EnumTypeName = "Color",
                        EnumValues = new List<string>
                        {
                            "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat"
                        },
                        Description = "Color of the ADX line",
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "PDILineColor",
                        DisplayName = "+DI Line Color",
                        Type = IndicatorInputType.Color,
                        DefaultValue = "YellowGreen",
                        EnumTypeName = "Color",
                        EnumValues = new List<string>
                        {
                            "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat"
                        },
                        Description = "Color of the +DI line",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "NDILineColor",
                        DisplayName = "-DI Line Color",
                        Type = IndicatorInputType.Color,
                        DefaultValue = "Wheat",
                        EnumTypeName = "Color",
                        EnumValues = new List<string>
                        {
                            "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "LightSeaGreen", "YellowGreen", "Wheat"
                        },
                        Description = "Color of the -DI line",
                        Order = 3
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Color,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string>
                        {
                            "Solid", "Dotted", "Dashed", "DashDot"
                        },
                        Description = "Style of the indicator lines",
                        Order = 4
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 1,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the indicator lines",
                        Order = 5
                    },
                    new IndicatorStyleDefinition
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
                    new IndicatorOutputDefinition
                    {
                        // Unlike the ASI output, these outputs set no DefaultStyles or
                        // Description. Their names are the keys under which AdxCalculator stores
                        // the three series, and Order 1 to 3 follows the order of the color styles
                        // above.
                        Name = "ADX",
                        DisplayName = "ADX",
                        Order = 1
                    },
                    new IndicatorOutputDefinition
                    {
                        Name = "PDI",
                        DisplayName = "+DI",
                        Order = 2
                    },
                    new IndicatorOutputDefinition
                    {
                        Name = "NDI",
                        DisplayName = "-DI",
                        Order = 3
                    }
                }
            };
        }
    }
}
