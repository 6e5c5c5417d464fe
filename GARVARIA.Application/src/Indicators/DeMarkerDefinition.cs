/*
 * Describes the DeMarker oscillator to the rest of the application: its type key, one integer
 * input, six style settings and a single output line. These strings must match DeMarkerCalculator.
 * That class reports the same "DeMarker" type and reads the "Period" input with the same fallback
 * of 14. It also writes its values under a "DeMarker" series and cache key. Renaming any of them
 * on one side alone breaks the link between definition and calculation.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for the DeMarker (Developing Demand) indicator.
/// Measures demand for an asset by comparing current highs/lows to previous period.
/// Range: 0 to 1. Overbought: >= 0.7, Oversold: <= 0.3
/// </summary>
public static class DeMarkerDefinition
{
    /// <summary>
    /// Builds a new definition object, with new input, style and output lists, on every call, so a
    /// caller that edits the returned lists does not change what later calls return.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Drawn in its own panel because the calculator's values stay between 0 and 1: both
        // averages are built from non-negative DeMax and DeMin values, so avgDeMax / (avgDeMax +
        // avgDeMin) cannot leave that range, and a zero sum yields 0.
        return new IndicatorDefinition
        {
            Type = "DeMarker",
            DisplayName = "DeMarker",
            ShortName = "DeM",
            Description = "Measures demand for an asset by comparing the most recent high and low to the prior period's high and low (0-1 range)",
            Category = "Momentum",
            IsOverlay = false, // Oscillator in separate panel
            Inputs = new()
            {
                new IndicatorInputDefinition
                {
                    // The calculator reads this key through Convert.ToInt32 and uses it as the
                    // averaging length. With the minimum of 1 the update becomes ((avg * 0) +
                    // deMax) / 1, so each value reflects only the latest bar's DeMax and DeMin.
                    Name = "Period",
                    DisplayName = "Period",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for DeMarker calculation",
                    Order = 1
                }
            },
            Styles = new()
            {
                new IndicatorStyleDefinition
                {
                    // DodgerBlue is appended only to this color list so that the default value is
                    // one of the allowed choices; the two band lists below stop at Black. The 0.7
                    // and 0.3 levels appear only in the band descriptions; no input here holds
                    // those numbers.
                    Name = "DeMarkerLineColor",
                    DisplayName = "DeMarker Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DodgerBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    Description = "Color of the DeMarker line",
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "UpperBandColor",
                    DisplayName = "Upper Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the upper band (overbought level at 0.7)",
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "LowerBandColor",
                    DisplayName = "Lower Band Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the lower band (oversold level at 0.3)",
                    Order = 3
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineStyle",
                    DisplayName = "Line Style",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Solid",
                    EnumTypeName = "LineStyle",
                    EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                    Description = "Style of the DeMarker line",
                    Order = 4
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the DeMarker line",
                    Order = 5
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 6
                }
            },
            Outputs = new()
            {
                new IndicatorOutputDefinition { Name = "DeMarker", DisplayName = "DeMarker", Order = 1 }
            }
        };
    }
}
