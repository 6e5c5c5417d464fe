/*
 * Shows one check box per entry of AllTimeframes, ticked when the timeframes group already holds
 * an item with that id, and on OK rewrites the group's item list from the ticked boxes. The
 * _checks dictionary, keyed by timeframe id, carries the boxes from the constructor to Apply.
 * Apply walks AllTimeframes rather than the group, so the new button order always follows that
 * list, shortest period first, whatever order the buttons had before. It then asks the toolbar to
 * rebuild its timeframe mappings and flags the configuration as changed. Cancel closes without
 * touching the group.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Toolbar;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// "Tool Customize" of the timeframes group: picks which chart periods get a button on the toolbar.
/// OK rebuilds the group in the standard period order and marks the toolbar configuration changed.
/// </summary>
public partial class TimeframeManagerWindow : Window
{
    private readonly ToolbarGroupViewModel _group;
    private readonly ToolbarConfigurationViewModel _toolbar;
    private readonly ChartViewModel _chartViewModel;
    /// <summary>
    /// Holds one box per entry of AllTimeframes, all added in the constructor, so the indexer in
    /// Apply always finds a box.
    /// </summary>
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
        // IsChecked is a nullable bool, so comparing with true counts an indeterminate box as
        // unticked.
        var chosen = AllTimeframes.Where(tf => _checks[tf.Id].IsChecked == true).ToList();
        // With nothing ticked, the method returns before changing anything, so the group keeps its
        // current buttons.
        if (chosen.Count == 0)
            return;

        var items = new List<ToolbarItemViewModel>();
        // Orders are renumbered from zero in list order: ticking M1, M15 and H1 gives them orders
        // 0, 1 and 2.
        var order = 0;
        foreach (var tf in chosen)
        {
            // An item already in the group is reused as the same instance, with only its Order
            // changed.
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

        // The new list is complete before the group is cleared, so reused items are still held
        // while the collection is emptied and refilled.
        _group.Items.Clear();
        foreach (var item in items)
            _group.Items.Add(item);

        _toolbar.RebuildTimeframeMappings();
        // Both null-conditional steps mean that, with no service provider or no registered
        // service, nothing is marked changed.
        App.Services?.GetService<ToolbarConfigurationService>()?.MarkAsChanged();
    }
}
