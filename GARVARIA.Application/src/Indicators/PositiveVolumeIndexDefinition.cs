/*
 * Describes the Positive Volume Index indicator as a non-overlay Volume study with one
 * price-source input, three line styles and one "PVI" output. PositiveVolumeIndexCalculator reads
 * the "Source" key from InputValues and stores its series under "PVI", matching the output name
 * here. Volume comes from the candles, not from an input.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Positive Volume Index indicator
/// </summary>
public static class PositiveVolumeIndexDefinition
{
    /// <summary>
    /// Returns a fresh definition on each call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "PositiveVolumeIndex",
            DisplayName = "Positive Volume Index",
            ShortName = "PVI",
            Description = "Tracks price changes on days when volume increases, showing crowd behavior",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The calculator's case-insensitive source switch accepts any of the seven
                    // names, and it also defaults to Close.
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Red is the default line color from the ten listed. Width ranges from 1 to 10
                    // with a default of 1, and the indicator starts visible.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "PVI", DisplayName = "PVI", Order = 1 }
            }
        };
    }
}
