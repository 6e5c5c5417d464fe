/*
 * Declares the "Volume" indicator for a separate pane, since IsOverlay is false. It takes no
 * inputs, offers an up color, a down color and a visibility toggle, and declares one output named
 * "Volume".
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

public static class VolumeDefinition
{
    /// <summary>
    /// Only "Volume" is listed as an output, although VolumeCalculator also fills a "Direction"
    /// series for each bar. The up and down colors default to Green and Red.
    /// </summary>
    public static IndicatorDefinition Create() => new()
    {
        Type = "Volume",
        DisplayName = "Volume",
        ShortName = "VOL",
        Description = "Volume oscillator showing trading volume with up/down coloring",
        Category = "Volume",
        IsOverlay = false,
        Inputs = new(),
        Styles = new()
        {
            new IndicatorStyleDefinition { Name = "UpColor", DisplayName = "Volume Up Color", Type = IndicatorInputType.Enum, DefaultValue = "Green", EnumTypeName = "Color", EnumValues = new(){ "Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black" }, Description = "Color when volume increases", Order = 1 },
            new IndicatorStyleDefinition { Name = "DownColor", DisplayName = "Volume Down Color", Type = IndicatorInputType.Enum, DefaultValue = "Red", EnumTypeName = "Color", EnumValues = new(){ "Red","Blue","Green","Yellow","Orange","Purple","Cyan","Magenta","White","Black" }, Description = "Color when volume decreases", Order = 2 },
            new IndicatorStyleDefinition { Name = "IsVisible", DisplayName = "Visible", Type = IndicatorInputType.Boolean, DefaultValue = true, Description = "Show/hide indicator", Order = 3 }
        },
        Outputs = new()
        {
            new IndicatorOutputDefinition { Name = "Volume", DisplayName = "Volume", Order = 1 }
        }
    };
}
