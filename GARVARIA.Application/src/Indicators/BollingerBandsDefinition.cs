/*
 * Describes the Bollinger Bands indicator as data: its three inputs, its three output lines and
 * the style choices offered for them. Create builds a new IndicatorDefinition on each call, so no
 * instance is shared between callers. The Type string and the input and output names are the same
 * keys BollingerBandsCalculator uses, so the definition and the calculator are tied together only
 * by matching strings. The input defaults here equal the fallbacks the calculator passes to
 * GetValueOrDefault: 20, 2.0 and "Close".
 */
using System.Collections.Generic;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Holds no state; its one static method is the whole type.
    /// </summary>
    public static class BollingerBandsDefinition
    {
        /// <summary>
        /// Each call allocates new lists and dictionaries, so a caller can change the returned
        /// definition without affecting one handed out earlier.
        /// </summary>
        public static IndicatorDefinition Create()
        {
            // The three outputs are prices (a mean of the source plus or minus a multiple of its
            // spread), which matches IsOverlay being true. Category and ShortName are labels that
            // the calculator never reads.
            return new IndicatorDefinition
            {
                Type = "BollingerBands",
                DisplayName = "Bollinger Bands",
                ShortName = "BB",
                Description = "Bollinger Bands - volatility indicator with upper and lower bands around a moving average",
                Category = "Volatility",
                IsOverlay = true,
                Inputs = new List<IndicatorInputDefinition>
                {
                    new IndicatorInputDefinition
                    {
                        // Length sets the window. The calculator leaves the first Length - 1
                        // points null, so with the default 20 the first value appears on the 20th
                        // candle. StdDev is read as a double multiplier. Source is turned into a
                        // PriceSource with Enum.Parse, which throws for a name that is not a
                        // member; each of the seven EnumValues is a case in ExtractPrices.
                        Name = "Length",
                        DisplayName = "Length",
                        Type = IndicatorInputType.Number,
                        DefaultValue = 20,
                        MinValue = 2,
                        MaxValue = 500,
                        Description = "Number of periods for moving average calculation",
                        Order = 1
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "StdDev",
                        DisplayName = "Standard Deviation",
                        Type = IndicatorInputType.Float,
                        DefaultValue = 2.0,
                        MinValue = 0.1,
                        MaxValue = 10.0,
                        Description = "Number of standard deviations for the bands",
                        Order = 2
                    },
                    new IndicatorInputDefinition
                    {
                        Name = "Source",
                        DisplayName = "Source",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Close",
                        EnumTypeName = "PriceSource",
                        EnumValues = new List<string> { "Open", "High", "Low", "Close", "Typical", "Weighted", "Median" },
                        Description = "Price data to use for calculation",
                        Order = 3
                    }
                },
                Outputs = new List<IndicatorOutputDefinition>
                {
                    new IndicatorOutputDefinition
                    {
                        // The three output names are the keys under which the calculator writes
                        // instance.Series and CachedResults, so renaming one here without changing
                        // the calculator breaks that match. The spread is the population standard
                        // deviation over the window. Example: closes 1, 2, 3 with Length 3 and
                        // StdDev 2 give a mean of 2 and a variance of 14/3 − 4 = 2/3, so σ ≈
                        // 0.816, Upper ≈ 3.633 and Lower ≈ 0.367.
                        Name = "Upper",
                        DisplayName = "Upper Band",
                        Description = "Upper Bollinger Band (MA + StdDev * σ)",
                        Order = 1,
                        DefaultStyles = new Dictionary<string, object>
                        {
                            { "LineColor", "Blue" },
                            { "LineStyle", "Solid" },
                            { "LineWidth", 1 }
                        }
                    },
                    new IndicatorOutputDefinition
                    {
                        Name = "Middle",
                        DisplayName = "Middle Band",
                        Description = "Middle Bollinger Band (Simple Moving Average)",
                        Order = 2,
                        DefaultStyles = new Dictionary<string, object>
                        {
                            { "LineColor", "Orange" },
                            { "LineStyle", "Dashed" },
                            { "LineWidth", 1 }
                        }
                    },
                    new IndicatorOutputDefinition
                    {
                        Name = "Lower",
                        DisplayName = "Lower Band",
                        Description = "Lower Bollinger Band (MA - StdDev * σ)",
                        Order = 3,
                        DefaultStyles = new Dictionary<string, object>
                        {
                            { "LineColor", "Blue" },
                            { "LineStyle", "Solid" },
                            { "LineWidth", 1 }
                        }
                    }
                },
                Styles = new List<IndicatorStyleDefinition>
                {
                    new IndicatorStyleDefinition
                    {
                        // These style entries are separate from the per-output DefaultStyles
                        // above. They hold one colour per band plus a shared line style, width,
                        // band fill and visibility. Their colour and width defaults (Blue, Orange,
                        // Blue and 1) repeat the DefaultStyles values, but the shared Solid
                        // differs from the Middle output's Dashed. The calculator reads none of
                        // them.
                        Name = "UpperLineColor",
                        DisplayName = "Upper Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the upper band",
                        Order = 1
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "MiddleLineColor",
                        DisplayName = "Middle Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Orange",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the middle band",
                        Order = 2
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LowerLineColor",
                        DisplayName = "Lower Band Color",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Blue",
                        EnumTypeName = "Color",
                        EnumValues = new List<string> { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black" },
                        Description = "Color of the lower band",
                        Order = 3
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineStyle",
                        DisplayName = "Line Style",
                        Type = IndicatorInputType.Enum,
                        DefaultValue = "Solid",
                        EnumTypeName = "LineStyle",
                        EnumValues = new List<string> { "Solid", "Dotted", "Dashed", "DashDot" },
                        Description = "Style of the band lines",
                        Order = 4
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "LineWidth",
                        DisplayName = "Line Width",
                        Type = IndicatorInputType.Number,
                        DefaultValue = 1,
                        MinValue = 1,
                        MaxValue = 10,
                        Description = "Width of the band lines",
                        Order = 5
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "FillBands",
                        DisplayName = "Fill Between Bands",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = false,
                        Description = "Fill area between upper and lower bands",
                        Order = 6
                    },
                    new IndicatorStyleDefinition
                    {
                        Name = "IsVisible",
                        DisplayName = "Visible",
                        Type = IndicatorInputType.Boolean,
                        DefaultValue = true,
                        Description = "Show/hide indicator",
                        Order = 7
                    }
                }
            };
        }
    }
}
