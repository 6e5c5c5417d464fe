/*
 * Builds the static description of the On Balance Volume indicator. It holds the type key, display
 * names, the Volume category, one enum input for the volume type, four style settings for the line
 * and a single output. The Type string matches OnBalanceVolumeCalculator's IndicatorType, and the
 * output name matches the "OBV" series key that calculator writes.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for On Balance Volume indicator
/// </summary>
public static class OnBalanceVolumeDefinition
{
    public static IndicatorDefinition Create()
    {
        // A new definition with new lists is built on every call, so changing the returned object
        // does not affect later calls.
        return new IndicatorDefinition
        {
            Type = "OnBalanceVolume",
            DisplayName = "On Balance Volume",
            ShortName = "OBV",
            Description = "On Balance Volume: Cumulative volume-based momentum indicator",
            Category = "Volume",
            IsOverlay = false, // Renders in separate pane
            
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // This enum input is limited to the two listed names and defaults to
                    // TickVolume.
                    Name = "AppliedVolume",
                    DisplayName = "Applied Volume",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "TickVolume",
                    EnumTypeName = "VolumeType",
                    EnumValues = new List<string> { "TickVolume", "RealVolume" },
                    Description = "Volume type to use for calculation",
                    Order = 1
                }
            },
            
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Colours are given as names from this fixed list, DodgerBlue by default.
                    // LineStyle, LineWidth (1 to 10, default 2) and IsVisible follow with Order 2
                    // to 4.
                    Name = "OBVLineColor",
                    DisplayName = "OBV Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "DodgerBlue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "DodgerBlue" },
                    Description = "Color of the OBV line",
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
                    Description = "Style of the OBV line",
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
                    Description = "Width of the OBV line",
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
                    // The calculator stores its results in instance.Series and in its cached state
                    // under this same "OBV" key.
                    Name = "OBV",
                    DisplayName = "OBV",
                    Order = 1
                }
            }
        };
    }
}
