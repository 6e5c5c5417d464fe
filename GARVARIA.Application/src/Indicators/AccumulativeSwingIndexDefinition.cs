/*
 * Builds the metadata record for an indicator of type AccumulativeSwingIndex: one numeric input,
 * one plotted output and four style settings, all set by object initializers in a single
 * expression. Nothing is computed here. The record only describes names, defaults, limits and
 * display order, and IsOverlay is false.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class AccumulativeSwingIndexDefinition
    {
        /// <summary>
        /// Each call builds fresh lists and a fresh definition object, so a caller that edits the
        /// returned definition does not change what later calls return.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "AccumulativeSwingIndex",
                DisplayName = "Accumulative Swing Index",
                ShortName = "ASI",
                Description = "Accumulative Swing Index - measures the cumulative sum of swing index values to identify trend direction",
                Category = "Trend",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // The input is a double that defaults to 12.0 and is bounded to 0.001
                        // through 10000.0, so the lower limit keeps the value strictly above zero.
                        // Order 1 places it first among the inputs.
                        Name = "LimitMoveValue",
                        DisplayName = "Limit Move Value",
                        Type = IndicatorInputType.Double,
                        DefaultValue = 12.0,
                        MinValue = 0.001,
                        MaxValue = 10000.0,
                        Description = "Maximum allowable price movement (futures limit move value)",
                        Order = 1
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition
                    {
                        // The output name ASI is the key for this single line. Its DefaultStyles
                        // keys LineColor, LineStyle and LineWidth match the Name of the first
                        // three style entries below, and their values (Blue, Solid, 1) match those
                        // entries' defaults, so a change on one side should be mirrored on the
                        // other.
                        Name = "ASI",
                        DisplayName = "ASI",
                        Description = "Accumulative Swing Index line",
                        Order = 1,
                        DefaultStyles = new Dictionary<string, object?>
                        {
                            { "LineColor", "Blue" },
                            { "LineStyle", "Solid" },
                            { "LineWidth", 1 }
                        }
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // Color choices are limited to the ten names in EnumValues, and the
                        // default Blue is among them. IsVisible, the fourth style, has no
                        // counterpart in the output's DefaultStyles.
                        Name = "LineColor",
                        DisplayName = "Line Color",
                        Type = IndicatorInputType.Color,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string>
                        {
                            "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"
                        },
                        Description = "Color of the ASI line",
                        Order = 1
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
                        Description = "Style of the ASI line",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 1,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the ASI line",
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
