/*
 * Builds the static description of the OsMA indicator. It declares three integer periods with
 * defaults 12, 26 and 9, a price source enum, colour and width styles, and one output. The input
 * names and defaults match those OsMACalculator reads from InputValues, and the output name
 * matches the "OsMA" series key it writes.
 */
using System;
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Moving Average of Oscillator (OsMA / MACD Histogram)
/// </summary>
public static class OsMADefinition
{
    public static IndicatorDefinition Create()
    {
        // A new definition with new lists is returned on every call, so callers may change it
        // without affecting later calls.
        return new IndicatorDefinition
        {
            Type = "OsMA",
            DisplayName = "Moving Average of Oscillator",
            ShortName = "OsMA",
            Description = "MACD Histogram",
            Category = "Momentum",
            IsOverlay = false, // Renders in separate pane
            
            Inputs = new List<IndicatorInputDefinition>
            {
                new IndicatorInputDefinition
                {
                    // Each period may be 1 to 500. A period of 1 gives the calculator a smoothing
                    // factor of 2 / (1 + 1) = 1, so that EMA equals the price itself. The
                    // AppliedPrice list offers four names; the calculator's price extraction also
                    // recognises Median, Typical and Weighted.
                    Name = "FastEMAPeriod",
                    DisplayName = "Fast EMA",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 12,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new IndicatorInputDefinition
                {
                    Name = "SlowEMAPeriod",
                    DisplayName = "Slow EMA",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 26,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 2
                },
                new IndicatorInputDefinition
                {
                    Name = "SignalSMAPeriod",
                    DisplayName = "Signal SMA",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 9,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 3
                },
                new IndicatorInputDefinition
                {
                    Name = "AppliedPrice",
                    DisplayName = "Applied Price",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Close", "Open", "High", "Low" },
                    Order = 4
                }
            },
            
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // OsMACalculator reads none of these style entries, only the four inputs
                    // above. The colour defaults to Silver, and the width ranges from 1 to 10 with
                    // a default of 2.
                    Name = "OsMAColor",
                    DisplayName = "Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Silver",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Silver", "Gray", "Red", "Blue", "Green" },
                    Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "LineWidth",
                    DisplayName = "Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                }
            },
            
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition
                {
                    // This matches the key OsMACalculator uses for instance.Series and for its
                    // cached results.
                    Name = "OsMA",
                    DisplayName = "OsMA",
                    Order = 1
                }
            }
        };
    }
}
