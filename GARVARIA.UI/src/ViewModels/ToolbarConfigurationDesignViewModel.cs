/*
 * Builds a fixed toolbar of two rows in memory, with no configuration service or chart behind it.
 * The constructor fills Rows: the first row holds a trading group and a user group, and the second
 * holds drawing, timeframe and zoom groups. Every item is made through CreateMockItem. Orders and
 * spacings are set by hand, and the groups are added in the same order as their Order values, so
 * the list order and the Order numbers agree.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace GARVARIA.UI.ViewModels;

public class ToolbarConfigurationDesignViewModel : ObservableObject
{
    public ToolbarConfigurationDesignViewModel()
    {
        var row1 = new ToolbarRowViewModel
        {
            Id = "row1",
            Order = 0
        };

        var tradingGroup = new ToolbarGroupViewModel
        {
            Id = "trading",
            Order = 0,
            Spacing = 2
        };

        tradingGroup.Items.Add(CreateMockItem("pendingOrder", "Pending Order", "pending_order",
            true, true));
        tradingGroup.Items.Add(CreateMockItem("newOrder", "New Order", "new_order",
            true, true));
        row1.Groups.Add(tradingGroup);

        var userGroup = new ToolbarGroupViewModel
        {
            Id = "user",
            Order = 1,
            Spacing = 4
        };

        userGroup.Items.Add(CreateMockItem("userProfile", "Info Account", "user",
            false, true));
        userGroup.Items.Add(CreateMockItem("forexCalculator", "Forex Calculator", "calculator",
            false, true));
        row1.Groups.Add(userGroup);

        Rows.Add(row1);

        var row2 = new ToolbarRowViewModel
        {
            Id = "row2",
            Order = 1
        };

        var drawingGroup = new ToolbarGroupViewModel
        {
            Id = "drawingTools",
            Order = 0,
            Spacing = 2
        };

        // Cursor is the only drawing item passed isSelected true, so it starts highlighted.
        // Crosshair, trend line and horizontal line are selectable but start unselected.
        drawingGroup.Items.Add(CreateMockItem("cursor", "Cursor", "cursor", false, true, true, true));
        drawingGroup.Items.Add(CreateMockItem("crosshair", "Crosshair", "crosshair", false, true, true));
        drawingGroup.Items.Add(CreateMockItem("trendLine", "Trend Line", "trend_line", false, true, true));
        drawingGroup.Items.Add(CreateMockItem("horizontalLine", "Horizontal Line", "horizontal_line", false, true,
            true));
        row2.Groups.Add(drawingGroup);

        var timeframesGroup = new ToolbarGroupViewModel
        {
            Id = "timeframes",
            Order = 1,
            Spacing = 2
        };

        // Timeframe items pass a null icon, with textVisible true and iconVisible false, so they
        // show as text labels only. "1m" is the one that starts selected.
        timeframesGroup.Items.Add(CreateMockItem("oneMinute", "1m", null, true, false, true, true));
        timeframesGroup.Items.Add(CreateMockItem("fiveMinutes", "5", null, true, false, true));
        timeframesGroup.Items.Add(CreateMockItem("fifteenMinutes", "15", null, true, false, true));
        timeframesGroup.Items.Add(CreateMockItem("oneHour", "1H", null, true, false, true));
        timeframesGroup.Items.Add(CreateMockItem("daily", "D", null, true, false, true));
        row2.Groups.Add(timeframesGroup);

        var zoomGroup = new ToolbarGroupViewModel
        {
            Id = "zoom",
            Order = 2,
            Spacing = 4
        };

        // Zoom items, like the trading and user items, pass only five arguments, so isSelectable
        // and isSelected take their false defaults.
        zoomGroup.Items.Add(CreateMockItem("zoomIn", "Zoom In", "zoom_in", false, true));
        zoomGroup.Items.Add(CreateMockItem("zoomOut", "Zoom Out", "zoom_out", false, true));
        zoomGroup.Items.Add(CreateMockItem("fitToScreen", "Fit", "fit_screen", false, true));
        row2.Groups.Add(zoomGroup);

        Rows.Add(row2);
    }

    /// <summary>
    /// The collection is created once and has only a getter, so the constructor adds to this
    /// instance rather than replacing it.
    /// </summary>
    public ObservableCollection<ToolbarRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Description is a copy of title, and IsEnabled and IsVisible are always true. For example,
    /// CreateMockItem("zoomIn", "Zoom In", "zoom_in", false, true) gives an item that shows an
    /// icon, hides its text and is not selectable.
    /// </summary>
    private static ToolbarItemViewModel CreateMockItem(string id, string title, string? icon,
        bool textVisible, bool iconVisible, bool isSelectable = false, bool isSelected = false)
    {
        return new ToolbarItemViewModel
        {
            Id = id,
            Title = title,
            Description = title,
            Icon = icon,
            TextVisible = textVisible,
            IconVisible = iconVisible,
            IsEnabled = true,
            IsVisible = true,
            IsSelectable = isSelectable,
            IsSelected = isSelected
        };
    }
}
