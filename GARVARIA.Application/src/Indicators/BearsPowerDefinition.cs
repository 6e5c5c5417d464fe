/*
 * Describes the Bears Power indicator as data: its type key and texts, one integer Length input,
 * four style entries and a single output named BearsPower. The type key, the Length default of 13
 * and the output name repeat literals that BearsPowerCalculator uses, so they must change
 * together.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Factory for creating Bears Power (BPower) indicator definition.
/// </summary>
public static class BearsPowerDefinition
{
    /// <summary>
    /// Returns a new definition with new lists on every call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "BearsPower",
            DisplayName = "Bears Power",
            ShortName = "Bears",
            Description = "Measures the power of bears (sellers) by comparing low price to EMA",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // BearsPowerCalculator reads this key with a fallback of 13 and stores it in
                    // its state; a changed Length fails the stored-length check there and forces a
                    // full recalculation. With 13 the EMA multiplier is 2 / 14, about 0.143, and
                    // the first value appears at index 12 from the average of closes 0 to 12; at
                    // the minimum 1 the multiplier is 1, so each value is that candle's low minus
                    // its close.
                    Name = "Length",
                    DisplayName = "Length",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 13,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Number of periods for EMA calculation",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // Appearance only; the calculator does not read it.
                    Name = "BearsLineColor",
                    DisplayName = "Bears Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color of the Bears Power line",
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
                    Description = "Style of the Bears Power line",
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
                    Description = "Width of the Bears Power line",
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
                    // Must equal the "BearsPower" key the calculator uses for instance.Series and
                    // its cached results.
                    Name = "BearsPower",
                    DisplayName = "Bears Power",
                    Order = 1
                }
            }
        };
    }
}
