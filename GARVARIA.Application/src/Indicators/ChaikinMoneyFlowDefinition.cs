/*
 * Declares the Chaikin Money Flow indicator: its type string, one period input, three display
 * styles and a single output. The type matches ChaikinMoneyFlowCalculator.IndicatorType. The short
 * name and the output name use "CMF", which is the key the calculator writes its series under.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Provides the indicator definition for Chaikin Money Flow (CMF)
/// </summary>
public static class ChaikinMoneyFlowDefinition
{
    /// <summary>
    /// Builds a new definition on every call; nothing is cached or shared between calls.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "ChaikinMoneyFlow",
            DisplayName = "Chaikin Money Flow",
            ShortName = "CMF",
            Description = "Measures buying and selling pressure over a set period using price and volume",
            Category = "Volume",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // "Periods" and its default of 21 match what the calculator reads. Each value
                    // needs a full window of Periods candles, so the first Periods - 1 results are
                    // null; with 21, index 20 holds the first value. The minimum is 2. The
                    // calculator re-sums the whole window for every candle, so a larger value
                    // costs more work on each refresh.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 21,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // This name must stay "CMF". The calculator keys both instance.Series and its
                    // cached results with this string, not with the type name.
                    Name = "CMF",
                    DisplayName = "CMF",
                    Order = 1
                }
            }
        };
    }
}
