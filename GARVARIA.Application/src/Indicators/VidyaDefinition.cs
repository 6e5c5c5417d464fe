/*
 * Builds the static descriptor for the "VIDYA" indicator type: its display names, the "Trend"
 * category, an overlay flag, two integer period inputs, a price source choice, line styling
 * options and one output series named "VIDYA". It computes no values. It only declares which
 * inputs and styles exist, with their defaults, bounds and display order.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Holds no state. Each call to Create builds a new definition with new lists, so a caller can
/// change what it gets back without affecting later calls.
/// </summary>
public static class VidyaDefinition
{
    /// <summary>
    /// Both period inputs are bounded to 1–500, with defaults of 9 for the CMO period and 12 for
    /// the EMA period. Source defaults to "Close" and is limited to the seven listed names. The
    /// Type, the ShortName and the single output name are all the same literal "VIDYA".
    /// </summary>
    public static IndicatorDefinition Create() => new()
    {
        Type = "VIDYA",
        DisplayName = "Variable Index Dynamic Average",
        ShortName = "VIDYA",
        Description = "An adaptive moving average that uses CMO to adjust smoothing dynamically",
        Category = "Trend",
        IsOverlay = true,
        Inputs = new()
        {
            new IndicatorInputDefinition { Name = "PeriodCMO", DisplayName = "CMO Period", Type = IndicatorInputType.Integer, DefaultValue = 9, MinValue = 1, MaxValue = 500, Description = "Period for Chande Momentum Oscillator calculation", Order = 1 },
            new IndicatorInputDefinition { Name = "PeriodEMA", DisplayName = "EMA Period", Type = IndicatorInputType.Integer, DefaultValue = 12, MinValue = 1, MaxValue = 500, Description = "Period for EMA smoothing factor", Order = 2 },
            new IndicatorInputDefinition { Name = "Source", DisplayName = "Source", Type = IndicatorInputType.Enum, DefaultValue = "Close", EnumTypeName = "PriceSource", EnumValues = new() { "Open","High","Low","Close","Typical","Weighted","Median" }, Description = "Price data to use for calculation", Order = 3 }
        },
        Styles = new()
        {
            new IndicatorStyleDefinition { Name="LineColor", DisplayName="Line Color", Type=IndicatorInputType.Enum, DefaultValue="Red", EnumTypeName="Color", EnumValues=new(){"Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black"}, Description="Color of the VIDYA line", Order=1 },
            new IndicatorStyleDefinition { Name="LineStyle", DisplayName="Line Style", Type=IndicatorInputType.Enum, DefaultValue="Solid", EnumTypeName="LineStyle", EnumValues=new(){"Solid","Dotted","Dashed","DashDot"}, Description="Style of the line", Order=2 },
            new IndicatorStyleDefinition { Name="LineWidth", DisplayName="Line Width", Type=IndicatorInputType.Integer, DefaultValue=1, MinValue=1, MaxValue=10, Description="Width of the line", Order=3 },
            new IndicatorStyleDefinition { Name="IsVisible", DisplayName="Visible", Type=IndicatorInputType.Boolean, DefaultValue=true, Description="Show/hide indicator", Order=4 }
        },
        Outputs = new()
        {
            new IndicatorOutputDefinition { Name = "VIDYA", DisplayName = "VIDYA", Order = 1 }
        }
    };
}
