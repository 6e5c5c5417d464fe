/*
 * Supplies the catalogue entry for the indicator whose Type string is PrimeNumberOscillator: one
 * price-source input, three style settings (colour, width and visibility) and a single output
 * series named PNO. Nothing here computes values. The entry only describes the names, choices,
 * defaults and bounds that other code reads.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class PrimeNumberOscillatorDefinition
    {
        /// <summary>
        /// Each call builds a fresh definition with new lists, so a caller that edits the returned
        /// object does not change what later calls return.
        /// </summary>
        public static IndicatorDefinition Create() => new IndicatorDefinition
        {
            Type = "PrimeNumberOscillator",
            DisplayName = "Prime Number Oscillator",
            ShortName = "PNO",
            Description = "Measures how close the current price is to the nearest prime number, acting as a momentum and support/resistance indicator",
            Category = "Momentum",
            IsOverlay = false,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The seven source names match, ignoring case, the cases in the
                    // ExtractSourceData switches of the rainbow calculators, where any
                    // unrecognised string falls back to Close.
                    Name = "Source", DisplayName = "Source", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                    Order = 1
                },
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Colour choices are plain strings, and the default, Orange, is one of the
                    // listed values.
                    Name = "LineColor", DisplayName = "Line Color", Type = IndicatorInputType.MultipleChoice,
                    DefaultValue = "Orange",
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
                new() { Name = "PNO", DisplayName = "PNO", Order = 1 }
            }
        };
    }
}
