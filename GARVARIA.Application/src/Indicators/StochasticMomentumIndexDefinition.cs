/*
 * Builds the descriptive record for the Stochastic Momentum Index: three integer inputs, four
 * style settings, and the two outputs SMI and Signal. StochasticMomentumIndexCalculator reads the
 * same input names with the same defaults and writes its series under the same output names, so a
 * name or default changed here needs the matching change there. Each call to Create returns a new
 * object built from literals.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class StochasticMomentumIndexDefinition
{
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "StochasticMomentumIndex",
            DisplayName = "Stochastic Momentum Index",
            ShortName = "SMI",
            Description = "An improved version of the Stochastic oscillator that measures the distance of the close from the midpoint of the high-low range",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new()
            {
                new()
                {
                    // KPeriods is the high/low window, KSmooth is the EMA length applied to raw K,
                    // and DPeriods is the EMA length of the signal; all are bounded from 1 to 500.
                    // At the minimum of 1, the calculator's weight 2/(1+1) is 1, so a KSmooth of 1
                    // makes SMI equal raw K and a DPeriods of 1 makes the signal equal SMI.
                    Name = "KPeriods",
                    DisplayName = "%K Periods",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 13,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 1
                },
                new()
                {
                    Name = "KSmooth",
                    DisplayName = "%K Smoothing",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 25,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 2
                },
                new()
                {
                    Name = "DPeriods",
                    DisplayName = "%D Periods",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 2,
                    MinValue = 1,
                    MaxValue = 500,
                    Order = 3
                }
            },
            Styles = new()
            {
                new()
                {
                    // Both colour choices offer the same ten names, with SMI defaulting to Blue
                    // and Signal to Red. The line width defaults to 1 and the indicator is visible
                    // by default. Unlike the inputs of the Stochastic definition, these entries
                    // have no Description.
                    Name = "SMILineColor",
                    DisplayName = "SMI Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                    Order = 1
                },
                new()
                {
                    Name = "SignalLineColor",
                    DisplayName = "Signal Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = ["Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"],
                    Order = 2
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Int,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 3
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Bool,
                    DefaultValue = true,
                    Order = 4
                }
            },
            Outputs = new()
            {
                new() { Name = "SMI", DisplayName = "SMI", Order = 1 },
                new() { Name = "Signal", DisplayName = "Signal", Order = 2 }
            }
        };
    }
}
