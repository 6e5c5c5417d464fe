/*
 * Declares the metadata for the trade volume index: type key, labels, category, overlay flag, a
 * threshold input, a price-source input, three style settings and one output. Create returns a
 * fresh IndicatorDefinition each time. Its input and output names are the keys that
 * TradeVolumeIndexCalculator reads and writes, so a rename has to happen in both places.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class TradeVolumeIndexDefinition
{
    public static IndicatorDefinition Create()
    {
        // Type matches the calculator's IndicatorType. IsOverlay is false and Category is Volume
        // because the plotted values are cumulative volumes, not prices.
        return new IndicatorDefinition
        {
            Type = "TradeVolumeIndex",
            DisplayName = "Trade Volume Index",
            ShortName = "TVI",
            Description = "Accumulates volume as buying or selling based on price movement relative to a minimum tick value",
            Category = "Volume",
            IsOverlay = false,

            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The key and the 0.5 default match the calculator's lookup. The value is the
                    // price-unit amount by which a bar-to-bar change must strictly exceed the
                    // threshold to set a direction. The bounds of 0.0001 to 1000 are declared here
                    // only, since the calculator applies none itself.
                    Name = "MinTickValue",
                    DisplayName = "Min Tick Value",
                    Type = IndicatorInputType.Decimal,
                    DefaultValue = 0.5,
                    MinValue = 0.0001,
                    MaxValue = 1000.0,
                    Description = "Minimum price movement to determine direction",
                    Order = 1
                },
                new()
                {
                    Name = "Source",
                    DisplayName = "Source",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Close",
                    EnumTypeName = "PriceSource",
                    EnumValues = new List<string>
                    {
                        "Open", "High", "Low", "Close",
                        "Typical", "Weighted", "Median"
                    },
                    Order = 2
                }
            },

            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // The default, Blue, is in the list. These styles are presentation settings
                    // the calculator never reads, and IsVisible defaults to true.
                    Name = "LineColor",
                    DisplayName = "Line Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new List<string>
                    {
                        "Red", "Blue", "Green", "Yellow", "Orange",
                        "Purple", "Cyan", "Magenta", "White", "Black"
                    },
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
                new() { Name = "TVI", DisplayName = "TVI", Order = 1 }
            }
        };
    }
}
