using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Toolbar;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// "Tool Customize" of the timeframes group: picks which chart periods get a button on the toolbar.
/// OK rebuilds the group in the standard period order and marks the toolbar configuration changed.
/// </summary>
public class TimeframeManagerWindow : Window
{
    /// <summary>
    /// A chart period the toolbar can offer: its item id, button text, tooltip, the command the
    /// button sends, its length in minutes and the chart action that switches to it.
    /// </summary>
    public sealed record TimeframeInfo(string Id, string Title, string Description, string CommandName, int Period, ChartToolbarAction Action);

    /// <summary>
    /// Every period a chart supports, shortest first.
    /// </summary>
    public static IReadOnlyList<TimeframeInfo> AllTimeframes { get; } = new[]
    {
        new TimeframeInfo("oneMinute", "M1", "1 Minute", nameof(ChartToolbarAction.OneMinute), 1, ChartToolbarAction.OneMinute),
        new TimeframeInfo("twoMinutes", "M2", "2 Minutes", nameof(ChartToolbarAction.TwoMinutes), 2, ChartToolbarAction.TwoMinutes),
        new TimeframeInfo("threeMinutes", "M3", "3 Minutes", nameof(ChartToolbarAction.ThreeMinutes), 3, ChartToolbarAction.ThreeMinutes),
        new TimeframeInfo("fourMinutes", "M4", "4 Minutes", nameof(ChartToolbarAction.FourMinutes), 4, ChartToolbarAction.FourMinutes),
        new TimeframeInfo("fiveMinutes", "M5", "5 Minutes", nameof(ChartToolbarAction.FiveMinutes), 5, ChartToolbarAction.FiveMinutes),
        new TimeframeInfo("sixMinutes", "M6", "6 Minutes", nameof(ChartToolbarAction.SixMinutes), 6, ChartToolbarAction.SixMinutes),
        new TimeframeInfo("tenMinutes", "M10", "10 Minutes", nameof(ChartToolbarAction.TenMinutes), 10, ChartToolbarAction.TenMinutes),
        new TimeframeInfo("twelveMinutes", "M12", "12 Minutes", nameof(ChartToolbarAction.TwelveMinutes), 12, ChartToolbarAction.TwelveMinutes),
        new TimeframeInfo("fifteenMinutes", "M15", "15 Minutes", nameof(ChartToolbarAction.FifteenMinutes), 15, ChartToolbarAction.FifteenMinutes),
        new TimeframeInfo("twentyMinutes", "M20", "20 Minutes", nameof(ChartToolbarAction.TwentyMinutes), 20, ChartToolbarAction.TwentyMinutes),
        new TimeframeInfo("thirtyMinutes", "M30", "30 Minutes", nameof(ChartToolbarAction.ThirtyMinutes), 30, ChartToolbarAction.ThirtyMinutes),
        new TimeframeInfo("oneHour", "H1", "1 Hour", nameof(ChartToolbarAction.OneHour), 60, ChartToolbarAction.OneHour),
        new TimeframeInfo("twoHours", "H2", "2 Hours", nameof(ChartToolbarAction.TwoHours), 120, ChartToolbarAction.TwoHours),
        new TimeframeInfo("threeHours", "H3", "3 Hours", nameof(ChartToolbarAction.ThreeHours), 180, ChartToolbarAction.ThreeHours),
        new TimeframeInfo("fourHours", "H4", "4 Hours", nameof(ChartToolbarAction.FourHours), 240, ChartToolbarAction.FourHours),
        new TimeframeInfo("sixHours", "H6", "6 Hours", nameof(ChartToolbarAction.SixHours), 360, ChartToolbarAction.SixHours),
        new TimeframeInfo("eightHours", "H8", "8 Hours", nameof(ChartToolbarAction.EightHours), 480, ChartToolbarAction.EightHours),
        new TimeframeInfo("twelveHours", "H12", "12 Hours", nameof(ChartToolbarAction.TwelveHours), 720, ChartToolbarAction.TwelveHours),
        new TimeframeInfo("fifteenHours", "H15", "15 Hours", nameof(ChartToolbarAction.FifteenHours), 900, ChartToolbarAction.FifteenHours),
        new TimeframeInfo("twentyHours", "H20", "20 Hours", nameof(ChartToolbarAction.TwentyHours), 1200, ChartToolbarAction.TwentyHours),
        new TimeframeInfo("daily", "D1", "Daily", nameof(ChartToolbarAction.Daily), 1440, ChartToolbarAction.Daily),
        new TimeframeInfo("weekly", "W1", "Weekly", nameof(ChartToolbarAction.Weekly), 10080, ChartToolbarAction.Weekly),
        new TimeframeInfo("monthly", "MN", "Monthly", nameof(ChartToolbarAction.Monthly), 43200, ChartToolbarAction.Monthly)
    };

    private readonly ToolbarGroupViewModel _group;
    private readonly ToolbarConfigurationViewModel _toolbar;
    private readonly ChartViewModel _chartViewModel;
    private readonly Dictionary<string, CheckBox> _checks = new();

    public TimeframeManagerWindow(ToolbarGroupViewModel group, ToolbarConfigurationViewModel toolbar, ChartViewModel chartViewModel)
    {
        _group = group;
        _toolbar = toolbar;
        _chartViewModel = chartViewModel;

        Title = "Timeframes";
        Width = 360;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new StackPanel { Margin = new Thickness(12), Spacing = 2 };
        foreach (var tf in AllTimeframes)
        {
            var check = new CheckBox
            {
                Content = $"{tf.Title}  ({tf.Description})",
                IsChecked = group.Items.Any(i => i.Id == tf.Id)
            };
            _checks[tf.Id] = check;
            list.Children.Add(check);
        }

        var ok = new Button { Content = "OK", Padding = new Thickness(20, 4) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 4) };
        ok.Click += (_, _) => { Apply(); Close(); };
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(12),
            Children = { ok, cancel }
        };
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Bottom);
        Content = new DockPanel { Children = { buttons, new ScrollViewer { Content = list } } };
    }

    /// <summary>
    /// Keeps the buttons of the checked periods (reusing the existing ones), adds the newly
    /// checked ones, and drops the rest. At least one period always stays.
    /// </summary>
    private void Apply()
    {
        var chosen = AllTimeframes.Where(tf => _checks[tf.Id].IsChecked == true).ToList();
        if (chosen.Count == 0)
            return;

        var items = new List<ToolbarItemViewModel>();
        var order = 0;
        foreach (var tf in chosen)
        {
            var existing = _group.Items.FirstOrDefault(i => i.Id == tf.Id);
            if (existing != null)
            {
                existing.Order = order++;
                items.Add(existing);
                continue;
            }

            items.Add(new ToolbarItemViewModel(new ToolbarItemModel
            {
                Id = tf.Id,
                Title = tf.Title,
                Description = tf.Description,
                Type = ToolbarItemType.TimeframeButton,
                CommandName = tf.CommandName,
                TextVisible = true,
                IconVisible = false,
                Selectable = true,
                IsEnabled = true,
                IsVisible = true,
                Order = order++
            }, _chartViewModel));
        }

        _group.Items.Clear();
        foreach (var item in items)
            _group.Items.Add(item);

        _toolbar.RebuildTimeframeMappings();
        App.Services?.GetService<ToolbarConfigurationService>()?.MarkAsChanged();
    }
}
