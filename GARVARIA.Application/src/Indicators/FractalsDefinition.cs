/*
 * Builds the metadata for the swing-point indicator: no inputs, three style settings and two
 * outputs. The empty input list matches FractalsCalculator, which reads no inputs and always
 * compares each candle with two neighbours on each side. The Type "Fractals" and the output names
 * "Upper" and "Lower" equal that calculator's IndicatorType and series keys.
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    public static class FractalsDefinition
    {
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "Fractals",
                DisplayName = "Fractals",
                ShortName = "Fractals",
                Description = "Bill Williams' Fractals - Identifies turning points in the market",
                Category = "Bill Williams",
                IsOverlay = true,
                Inputs = new List<IndicatorInputDefinition>(),
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // Up fractals default to Green and down fractals to Red; both styles
                        // choose from the same ten-color list.
                        Name = "UpColor",
                        DisplayName = "Up Fractal Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Green",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> {"Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"},
                        Description = "Color for up fractals",
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "DownColor",
                        DisplayName = "Down Fractal Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Red",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> {"Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black"},
                        Description = "Color for down fractals",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 3
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition { Name = "Upper", DisplayName = "Up Fractals", Order = 1 },
                    new IndicatorOutputDefinition { Name = "Lower", DisplayName = "Down Fractals", Order = 2 }
                }
            };
        }
    }
}
