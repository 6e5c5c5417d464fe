/*
 * Builds the metadata for the Ease of Movement indicator: its identifiers, one integer input,
 * three style settings and a single output series. Create returns a new IndicatorDefinition on
 * each call, so a caller that changes the result does not affect later calls.
 */
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Domain.Models;
using System.Collections.Generic;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Ease of Movement indicator
/// </summary>
public static class EaseOfMovementDefinition
{
    /// <summary>
    /// Takes no arguments and keeps no state, and every value set below is a literal.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // IsOverlay is false, so the series is not marked as an overlay. It sits in the Volume
        // category, as Force Index does.
        return new IndicatorDefinition
        {
            Type = "EaseOfMovement",
            DisplayName = "Ease of Movement",
            ShortName = "EOM",
            Description = "Relates price change to volume to show how easily price moves. High values indicate price moves easily with low volume",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // The key is the plural "Periods", so any code reading this input must use
                    // that exact text. Values are limited to the integers 1 through 500, with 14
                    // as the default.
                    Name = "Periods",
                    DisplayName = "Smoothing Periods",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 14,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "SMA smoothing periods",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // The default Cyan is one of the ten listed EnumValues, so the initial colour
                    // is also a selectable choice.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Cyan",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new IndicatorStyleDefinition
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
                new IndicatorOutputDefinition
                {
                    // The single output is named EOM, the same text as ShortName. It has no
                    // DefaultStyles.
                    Name = "EOM",
                    DisplayName = "EOM",
                    Order = 1
                }
            }
        };
    }
}
