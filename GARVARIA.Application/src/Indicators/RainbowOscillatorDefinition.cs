/*
 * Describes the RainbowOscillator indicator: a Levels count, a price source, three style settings
 * and one output, RainbowOsc. The Type, input names, defaults and output name match what
 * RainbowOscillatorCalculator reads and writes. Renaming an input here alone leaves the calculator
 * on its fallback values.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class RainbowOscillatorDefinition
    {
        /// <summary>
        /// Output values are scaled band positions, about -50 to +50 inside the band, rather than
        /// prices, which fits IsOverlay being false.
        /// </summary>
        public static IndicatorDefinition Create() => new IndicatorDefinition
        {
            Type = "RainbowOscillator",
            DisplayName = "Rainbow Oscillator",
            ShortName = "RainbowOsc",
            Description = "Measures price position relative to a band of multiple moving averages (rainbow), scaled as a percentage",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // A Levels value of N builds SMAs with periods 2 to N+1, so the declared
                    // maximum of 30 means windows of up to 31 candles and 30 leading null outputs.
                    // The calculator does not enforce these bounds itself.
                    Name = "Levels", DisplayName = "Levels", Type = IndicatorInputType.Integer, DefaultValue = 10,
                    MinValue = 2, MaxValue = 30,
                    Description = "Number of SMA levels in the rainbow",
                    Order = 1
                },
                new()
                {
                    Name = "Source", DisplayName = "Source", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 2
                },
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The default colour, Magenta, is one of the listed choices.
                    Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Magenta",
                    EnumTypeName = "Color",
                    EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                    Order = 1
                },
                new()
                {
                    Name = "LineWidth", DisplayName = "Line Width", Type = IndicatorInputType.Integer, DefaultValue = 1,
                    MinValue = 1, MaxValue = 10, Order = 2
                },
                new()
                {
                    Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true,
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new() { Name = "RainbowOsc", DisplayName = "Rainbow Oscillator", Order = 1 }
            }
        };
    }
}
