/*
 * Describes the Bulls Power indicator as data: one Length input, four styles and a single output
 * line. Its Type and its output name "BullsPower" are the keys BullsPowerCalculator uses for
 * IndicatorType, instance.Series and its cached results. The Length default of 13 equals the
 * calculator's fallback.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Holds no state; Create is its only member.
    /// </summary>
    public static class BullsPowerDefinition
    {
        /// <summary>
        /// Returns a newly built definition on each call.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            // IsOverlay is false because the value is a difference, High minus an EMA of closes,
            // rather than a price.
            return new IndicatorDefinition
            {
                Type = "BullsPower",
                DisplayName = "Bulls Power",
                ShortName = "Bulls",
                Description = "Measures the power of bulls (buyers) by comparing high price to EMA",
                Category = "Momentum",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // With the minimum Length of 1, the multiplier 2 / (1 + 1) is 1 and the
                        // seed is the first close. The EMA then equals each close, so the line is
                        // High minus Close from the first candle on.
                        Name = "Length",
                        DisplayName = "Length",
                        Type = IndicatorInputType.Number,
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
                        // The calculator reads no style; this is the only colour offered, for the
                        // single line.
                        Name = "BullsLineColor",
                        DisplayName = "Bulls Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the Bulls Power line",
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
                        Description = "Style of the Bulls Power line",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Number,
                        DefaultValue = 2,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the Bulls Power line",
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
                        // Unlike the Bollinger outputs, this one has no DefaultStyles. Its name
                        // must stay "BullsPower" to match the series key.
                        Name = "BullsPower",
                        DisplayName = "Bulls Power",
                        Order = 1
                    }
                }
            };
        }
    }
}
