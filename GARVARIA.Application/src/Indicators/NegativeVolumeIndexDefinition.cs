/*
 * Describes the Negative Volume Index indicator: its type key, a single Source input, line styles
 * and the one "NVI" output. It is drawn in its own pane, not over price, because the index starts
 * at 1000 and does not follow the price scale. The Source value is matched without regard to case
 * by the calculator, and any unknown name falls back to Close.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Negative Volume Index indicator definition
    /// </summary>
    public static class NegativeVolumeIndexDefinition
    {
        /// <summary>
        /// Returns a fresh definition object on each call.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            return new IndicatorDefinition
            {
                Type = "NegativeVolumeIndex",
                DisplayName = "Negative Volume Index",
                ShortName = "NVI",
                Description = "Tracks price changes on days when volume decreases, showing where smart money is active",
                Category = "Volume",
                IsOverlay = false,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // "Source" is the key the calculator reads, with "Close" as the fallback
                        // when the key is missing.
                        Name = "Source",
                        DisplayName = "Source",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Close",
                        EnumTypeName = nameof(PriceSource),
                        EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                        Order = 1
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // These styles have no Description values, and the default width here is
                        // 1, not the 2 used by the moving average.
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
                        // "NVI" must match the key under which the calculator stores its series
                        // and cached results.
                        Name = "NVI",
                        DisplayName = "NVI",
                        Order = 1
                    }
                }
            };
        }
    }
}
