using System.Collections.Generic;
using Avalonia.Controls;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// A chart period the toolbar can offer: its item id, button text, tooltip, the command the button
/// sends, the program's period number (1 = M1, 2 = M5, ... as the server and the chart take it),
/// the chart action that switches to it, and its length in minutes (SortWeight).
/// </summary>
public sealed record TimeframeDefinition(string Id, string Title, string Description, string CommandName, int Period, ChartToolbarAction Action, int SortWeight);

public partial class TimeframeManagerWindow : Window
{
    /// <summary>
    /// Every period a chart supports, shortest first.
    /// </summary>
    public static IReadOnlyList<TimeframeDefinition> AllTimeframes { get; } = new[]
    {
        new TimeframeDefinition("oneMinute", "M1", "1 Minute", nameof(ChartToolbarAction.OneMinute), 1, ChartToolbarAction.OneMinute, 1),
        new TimeframeDefinition("twoMinutes", "M2", "2 Minutes", nameof(ChartToolbarAction.TwoMinutes), 10, ChartToolbarAction.TwoMinutes, 2),
        new TimeframeDefinition("threeMinutes", "M3", "3 Minutes", nameof(ChartToolbarAction.ThreeMinutes), 11, ChartToolbarAction.ThreeMinutes, 3),
        new TimeframeDefinition("fourMinutes", "M4", "4 Minutes", nameof(ChartToolbarAction.FourMinutes), 12, ChartToolbarAction.FourMinutes, 4),
        new TimeframeDefinition("fiveMinutes", "M5", "5 Minutes", nameof(ChartToolbarAction.FiveMinutes), 2, ChartToolbarAction.FiveMinutes, 5),
        new TimeframeDefinition("sixMinutes", "M6", "6 Minutes", nameof(ChartToolbarAction.SixMinutes), 13, ChartToolbarAction.SixMinutes, 6),
        new TimeframeDefinition("tenMinutes", "M10", "10 Minutes", nameof(ChartToolbarAction.TenMinutes), 14, ChartToolbarAction.TenMinutes, 10),
        new TimeframeDefinition("twelveMinutes", "M12", "12 Minutes", nameof(ChartToolbarAction.TwelveMinutes), 15, ChartToolbarAction.TwelveMinutes, 12),
        new TimeframeDefinition("fifteenMinutes", "M15", "15 Minutes", nameof(ChartToolbarAction.FifteenMinutes), 3, ChartToolbarAction.FifteenMinutes, 15),
        new TimeframeDefinition("twentyMinutes", "M20", "20 Minutes", nameof(ChartToolbarAction.TwentyMinutes), 16, ChartToolbarAction.TwentyMinutes, 20),
        new TimeframeDefinition("thirtyMinutes", "M30", "30 Minutes", nameof(ChartToolbarAction.ThirtyMinutes), 4, ChartToolbarAction.ThirtyMinutes, 30),
        new TimeframeDefinition("oneHour", "H1", "1 Hour", nameof(ChartToolbarAction.OneHour), 5, ChartToolbarAction.OneHour, 60),
        new TimeframeDefinition("twoHours", "H2", "2 Hours", nameof(ChartToolbarAction.TwoHours), 17, ChartToolbarAction.TwoHours, 120),
        new TimeframeDefinition("threeHours", "H3", "3 Hours", nameof(ChartToolbarAction.ThreeHours), 18, ChartToolbarAction.ThreeHours, 180),
        new TimeframeDefinition("fourHours", "H4", "4 Hours", nameof(ChartToolbarAction.FourHours), 6, ChartToolbarAction.FourHours, 240),
        new TimeframeDefinition("sixHours", "H6", "6 Hours", nameof(ChartToolbarAction.SixHours), 19, ChartToolbarAction.SixHours, 360),
        new TimeframeDefinition("eightHours", "H8", "8 Hours", nameof(ChartToolbarAction.EightHours), 20, ChartToolbarAction.EightHours, 480),
        new TimeframeDefinition("twelveHours", "H12", "12 Hours", nameof(ChartToolbarAction.TwelveHours), 21, ChartToolbarAction.TwelveHours, 720),
        new TimeframeDefinition("fifteenHours", "H15", "15 Hours", nameof(ChartToolbarAction.FifteenHours), 22, ChartToolbarAction.FifteenHours, 900),
        new TimeframeDefinition("twentyHours", "H20", "20 Hours", nameof(ChartToolbarAction.TwentyHours), 23, ChartToolbarAction.TwentyHours, 1200),
        new TimeframeDefinition("daily", "D1", "Daily", nameof(ChartToolbarAction.Daily), 7, ChartToolbarAction.Daily, 1440),
        new TimeframeDefinition("weekly", "W1", "Weekly", nameof(ChartToolbarAction.Weekly), 8, ChartToolbarAction.Weekly, 10080),
        new TimeframeDefinition("monthly", "MN", "Monthly", nameof(ChartToolbarAction.Monthly), 9, ChartToolbarAction.Monthly, 43200)
    };
}
