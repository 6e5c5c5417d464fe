/*
 * Builds the metadata record for the band indicator: its type key, labels, one integer input, four
 * style settings and two named outputs. The Type string equals
 * FractalChaosBandsCalculator.IndicatorType, and "Periods" is the key that calculator reads. The
 * output names "Upper" and "Lower" are the series keys it writes. Renaming any of these here needs
 * the same change in the calculator.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class FractalChaosBandsDefinition
    {
        /// <summary>
        /// Builds a new object graph on each call, including its nested lists, so one caller's
        /// changes do not reach the next call's result.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "FractalChaosBands",
                DisplayName = "Fractal Chaos Bands",
                ShortName = "FCB",
                Description = "Plots the highest high and lowest low over a period as dynamic support/resistance bands",
                Category = "Volatility",
                IsOverlay = true,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // The default of 5 equals the fallback the calculator uses when the input
                        // is missing; the calculator itself does not check MinValue or MaxValue.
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
                        // Both band colors default to Blue, and each style repeats the same
                        // ten-choice color list inline.
                        Name = "UpperLineColor",
                        DisplayName = "Upper Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LowerLineColor",
                        DisplayName = "Lower Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Integer,
                        DefaultValue = 1,
                        MinValue = 1,
                        MaxValue = 10,
                        Order = 3
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Order = 4
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition { Name = "Upper", DisplayName = "Upper Band", Order = 1 },
                    new IndicatorOutputDefinition { Name = "Lower", DisplayName = "Lower Band", Order = 2 }
                }
            };
        }
    }
}
