/*
 * Describes the Gator Oscillator: no user inputs, two histogram outputs and colour and visibility
 * styles. The output names Upper and Lower match the series keys GatorOscillatorCalculator writes,
 * and the Type string equals that calculator's IndicatorType.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class GatorOscillatorDefinition
{
    public static IndicatorDefinition Create()
    {
        // Inputs is empty because the calculator fixes its periods of 13, 8 and 5 in code, so
        // there is nothing to configure.
        return new IndicatorDefinition
        {
            Type = "GatorOscillator",
            DisplayName = "Gator Oscillator",
            ShortName = "Gator",
            Description = "Bill Williams' Gator Oscillator - Shows convergence/divergence of Alligator lines",
            Category = "Bill Williams",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>(),
            Styles = new List<IndicatorStyleDefinition>
            {
                new IndicatorStyleDefinition
                {
                    // PositiveColor and NegativeColor are separate settings, one for each sign.
                    // The calculator's Upper values are never negative and its Lower values are
                    // never positive.
                    Name = "PositiveColor", DisplayName = "Positive Color", Type = IndicatorInputType.Enum,
                    DefaultValue = "Green", EnumTypeName = "Color", EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color for positive values", Order = 1
                },
                new IndicatorStyleDefinition
                {
                    Name = "NegativeColor", DisplayName = "Negative Color", Type = IndicatorInputType.Enum,
                    DefaultValue = "Red", EnumTypeName = "Color", EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Description = "Color for negative values", Order = 2
                },
                new IndicatorStyleDefinition
                {
                    Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean,
                    DefaultValue = true, Description = "Show/hide indicator", Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new IndicatorOutputDefinition { Name = "Upper", DisplayName = "Upper Histogram", Order = 1 },
                new IndicatorOutputDefinition { Name = "Lower", DisplayName = "Lower Histogram", Order = 2 }
            }
        };
    }
}
