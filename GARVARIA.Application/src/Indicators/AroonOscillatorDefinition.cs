/*
 * Describes the Aroon Oscillator: one Periods input, style settings for a single line, and one
 * output named like the series key AroonOscillatorCalculator writes.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Definition for Aroon Oscillator
/// </summary>
public static class AroonOscillatorDefinition
{
    /// <summary>
    /// Returns a new object on each call.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        return new IndicatorDefinition
        {
            Type = "AroonOscillator",
            DisplayName = "Aroon Oscillator",
            ShortName = "AroonOsc",
            Description = "Aroon Oscillator = Aroon Up - Aroon Down. Positive values indicate uptrend, negative values indicate downtrend",
            Category = "Trend",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // Same default and range as the Aroon definition. The calculator falls back to
                    // 14 when Periods is absent and does not check these bounds itself.
                    Name = "Periods",
                    DisplayName = "Periods",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 14,
                    MinValue = 2,
                    MaxValue = 500,
                    Description = "Number of periods",
                    Order = 1
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // A single color setting, defaulting to Blue, because the oscillator has one
                    // output line. The calculator does not read it.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Order = 2
                },
                new()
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
                new() { Name = "AroonOscillator", DisplayName = "Aroon Oscillator", Order = 1 }
            }
        };
    }
}
