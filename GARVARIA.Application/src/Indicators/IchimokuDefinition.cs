/*
 * Builds the metadata for the Ichimoku indicator. It holds the indicator's identity, the three
 * period inputs IchimokuCalculator reads, one output entry for each series the calculator
 * produces, and the drawing options, including a cloud fill. The object is plain data and computes
 * nothing. Of its contents, the calculator reads only the input names, never the styles.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Ichimoku Kinko Hyo indicator definition
/// </summary>
public static class IchimokuDefinition
{
    /// <summary>
    /// Creates a new definition on each call, so one caller editing lists such as Inputs or Styles
    /// does not affect another.
    /// </summary>
    public static IndicatorDefinition Create()
    {
        // Type equals IchimokuCalculator's IndicatorType. IsOverlay true places the lines on the
        // price chart itself, which fits because every series is in price units.
        return new IndicatorDefinition
        {
            Type = "Ichimoku",
            DisplayName = "Ichimoku Kinko Hyo",
            ShortName = "Ichimoku",
            Description = "Ichimoku Kinko Hyo - comprehensive indicator showing support/resistance, trend direction, and momentum",
            Category = "Trend",
            IsOverlay = true,
            Inputs = new List<IndicatorInputDefinition>
            {
                new()
                {
                    // The input names "Tenkan", "Kijun" and "Senkou" are the exact keys the
                    // calculator looks up in InputValues. Each DefaultValue (9, 26, 52) equals the
                    // calculator's fallback, so a missing value gives the same result as a default
                    // one. MinValue 1 keeps every window non-empty; the calculator throws on a
                    // period of zero or less and does not enforce these bounds itself. With
                    // MaxValue 500, each bar rescans at most 500 highs and 500 lows per line.
                    Name = "Tenkan",
                    DisplayName = "Tenkan-sen",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 9,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Conversion Line period (fast)",
                    Order = 1
                },
                new()
                {
                    Name = "Kijun",
                    DisplayName = "Kijun-sen",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 26,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Base Line period (medium)",
                    Order = 2
                },
                new()
                {
                    Name = "Senkou",
                    DisplayName = "Senkou Span B",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 52,
                    MinValue = 1,
                    MaxValue = 500,
                    Description = "Leading Span B period (slow)",
                    Order = 3
                }
            },
            Outputs = new List<IndicatorOutputDefinition>
            {
                new()
                {
                    // The output names match the five keys the calculator writes into
                    // instance.Series and the cached state, so the names must change together. The
                    // DefaultStyles colours (Red, Blue, Green, Orange, Lime) equal the
                    // DefaultValue of the matching per-line colour styles below. In the
                    // calculator, SpanA stays null until both Tenkan and Kijun exist, and Chikou
                    // is the close of the same bar.
                    Name = "Tenkan",
                    DisplayName = "Tenkan-sen",
                    Description = "Conversion Line - (Highest High + Lowest Low) / 2 for Tenkan period",
                    Order = 1,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "Red" }, { "LineStyle", "Solid" }, { "LineWidth", 1 }
                    }
                },
                new()
                {
                    Name = "Kijun",
                    DisplayName = "Kijun-sen",
                    Description = "Base Line - (Highest High + Lowest Low) / 2 for Kijun period",
                    Order = 2,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "Blue" }, { "LineStyle", "Solid" }, { "LineWidth", 1 }
                    }
                },
                new()
                {
                    Name = "SpanA",
                    DisplayName = "Senkou Span A",
                    Description = "Leading Span A - (Tenkan + Kijun) / 2, plotted Kijun periods ahead",
                    Order = 3,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "Green" }, { "LineStyle", "Solid" }, { "LineWidth", 1 }
                    }
                },
                new()
                {
                    Name = "SpanB",
                    DisplayName = "Senkou Span B",
                    Description = "Leading Span B - (Highest High + Lowest Low) / 2 for Senkou period, plotted Kijun periods ahead",
                    Order = 4,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "Orange" }, { "LineStyle", "Solid" }, { "LineWidth", 1 }
                    }
                },
                new()
                {
                    Name = "Chikou",
                    DisplayName = "Chikou Span",
                    Description = "Lagging Span - Current closing price plotted Kijun periods behind",
                    Order = 5,
                    DefaultStyles = new Dictionary<string, object>
                    {
                        { "LineColor", "Lime" }, { "LineStyle", "Solid" }, { "LineWidth", 1 }
                    }
                }
            },
            Styles = new List<IndicatorStyleDefinition>
            {
                new()
                {
                    // Colour is set per line, but LineWidth (1 to 10, default 1) is a single value
                    // for all five lines. The line colour lists add Lime to the palette
                    // HistoricalVolatilityDefinition uses, and the two cloud colour lists also add
                    // Transparent. FillCloud, the bullish and bearish cloud colours and
                    // CloudOpacity (an integer percentage from 0 to 100, default 30) describe
                    // shading the area between SpanA and SpanB. The calculator produces only those
                    // two span series, with no fill data of its own.
                    Name = "TenkanColor",
                    DisplayName = "Tenkan-sen Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime" },
                    Description = "Color of Tenkan-sen line",
                    Order = 1
                },
                new()
                {
                    Name = "KijunColor",
                    DisplayName = "Kijun-sen Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Blue",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime" },
                    Description = "Color of Kijun-sen line",
                    Order = 2
                },
                new()
                {
                    Name = "SpanAColor",
                    DisplayName = "Senkou Span A Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime" },
                    Description = "Color of Senkou Span A line",
                    Order = 3
                },
                new()
                {
                    Name = "SpanBColor",
                    DisplayName = "Senkou Span B Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Orange",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime" },
                    Description = "Color of Senkou Span B line",
                    Order = 4
                },
                new()
                {
                    Name = "ChikouColor",
                    DisplayName = "Chikou Span Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Lime",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime" },
                    Description = "Color of Chikou Span line",
                    Order = 5
                },
                new()
                {
                    Name = "LineWidth",
                    DisplayName = "Line Width",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 1,
                    MinValue = 1,
                    MaxValue = 10,
                    Description = "Width of the indicator lines",
                    Order = 6
                },
                new()
                {
                    Name = "FillCloud",
                    DisplayName = "Fill Cloud (Kumo)",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Fill area between Senkou Span A and B (cloud/kumo)",
                    Order = 7
                },
                new()
                {
                    Name = "BullishCloudColor",
                    DisplayName = "Bullish Cloud Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Green",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime", "Transparent" },
                    Description = "Color when Span A is above Span B (bullish cloud)",
                    Order = 8
                },
                new()
                {
                    Name = "BearishCloudColor",
                    DisplayName = "Bearish Cloud Color",
                    Type = IndicatorInputType.Enum,
                    DefaultValue = "Red",
                    EnumTypeName = "Color",
                    EnumValues = new() { "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Cyan", "Magenta", "White", "Black", "Lime", "Transparent" },
                    Description = "Color when Span B is above Span A (bearish cloud)",
                    Order = 9
                },
                new()
                {
                    Name = "CloudOpacity",
                    DisplayName = "Cloud Opacity",
                    Type = IndicatorInputType.Integer,
                    DefaultValue = 30,
                    MinValue = 0,
                    MaxValue = 100,
                    Description = "Opacity of the cloud fill (0-100%)",
                    Order = 10
                },
                new()
                {
                    Name = "IsVisible",
                    DisplayName = "Visible",
                    Type = IndicatorInputType.Boolean,
                    DefaultValue = true,
                    Description = "Show/hide indicator",
                    Order = 11
                }
            }
        };
    }
}
