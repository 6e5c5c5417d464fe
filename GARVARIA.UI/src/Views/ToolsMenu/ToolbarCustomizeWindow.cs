using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolsMenu;

/// <summary>
/// Toolbar → Customize...: every group with a check box for its visibility, and under it every
/// button of the group with a check box for its own. OK saves the toolbar configuration and
/// reloads the toolbar from it.
/// </summary>
public class ToolbarCustomizeWindow : Window
{
    private readonly ToolbarConfigurationViewModel _toolbar;
    private readonly Dictionary<string, CheckBox> _groupChecks = new();
    private readonly List<(ToolbarCustomizeItem Item, CheckBox Check)> _itemChecks = new();

    public ToolbarCustomizeWindow(ToolbarConfigurationViewModel toolbar)
    {
        _toolbar = toolbar;

        Title = "Customize Toolbar";
        Width = 420;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new StackPanel { Margin = new Thickness(12), Spacing = 2 };
        foreach (var group in toolbar.Rows.SelectMany(r => r.Groups))
        {
            var groupCheck = new CheckBox
            {
                Content = GetGroupDisplayName(group.Id),
                IsChecked = group.IsGroupVisible,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0)
            };
            _groupChecks[group.Id] = groupCheck;
            list.Children.Add(groupCheck);

            foreach (var item in group.Items)
            {
                var entry = new ToolbarCustomizeItem(item.Id, string.IsNullOrWhiteSpace(item.Description) ? item.Title : item.Description, group.Id);
                var check = new CheckBox { Content = entry.Title, IsChecked = item.IsVisible, Margin = new Thickness(20, 0, 0, 0) };
                _itemChecks.Add((entry, check));
                list.Children.Add(check);
            }
        }

        var ok = new Button { Content = "OK", Padding = new Thickness(20, 4) };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 4) };
        ok.Click += async (_, _) =>
        {
            await ApplyAsync();
            Close();
        };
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

    private static string GetGroupDisplayName(string groupId) =>
        string.IsNullOrEmpty(groupId) ? groupId : char.ToUpperInvariant(groupId[0]) + groupId[1..];

    /// <summary>
    /// Button visibility is part of the saved configuration, so the toolbar is saved and rebuilt;
    /// group visibility lives in the group view models and is put back on the rebuilt groups.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyAsync()
    {
        var groups = _toolbar.Rows.SelectMany(r => r.Groups).ToList();
        foreach (var (entry, check) in _itemChecks)
        {
            var item = groups.FirstOrDefault(g => g.Id == entry.GroupId)?.Items.FirstOrDefault(i => i.Id == entry.Id);
            if (item != null)
                item.IsVisible = check.IsChecked == true;
        }

        await _toolbar.SaveConfigurationAsync();
        await _toolbar.LoadConfigurationAsync();

        foreach (var group in _toolbar.Rows.SelectMany(r => r.Groups))
        {
            if (_groupChecks.TryGetValue(group.Id, out var groupCheck))
                group.IsGroupVisible = groupCheck.IsChecked == true;
        }
    }
}
