/*
 * Builds the metadata for the oscillator: type key "FractalChaosOscillator", one integer "Periods"
 * input, three style settings and a single output named "FCO". The Type, input name and output
 * name must match the strings FractalChaosOscillatorCalculator uses. It reads "Periods" and writes
 * its series under "FCO". IsOverlay is false, which suits a value that measures a range width
 * rather than a price level.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class FractalChaosOscillatorDefinition
    {
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "FractalChaosOscillator",
                DisplayName = "Fractal Chaos Oscillator",
                ShortName = "FCO",
                Description = "Measures the width of the Fractal Chaos Bands (High Band - Low Band) to indicate market volatility",
                Category = "Volatility",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // Same default and bounds as the band indicator's input; the default 5
                        // matches the calculator's fallback, and the calculator does not enforce
                        // the bounds.
                        Name = "Periods",
                        DisplayName = "Periods",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 5,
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
                        // Unlike the band indicator, this has a single line color, with Red as its
                        // default.
                        Name = "LineColor",
                        DisplayName = "Line Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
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
                    new IndicatorOutputDefinition { Name = "FCO", DisplayName = "FCO", Order = 1 }
                }
            };
        }
    }
}
