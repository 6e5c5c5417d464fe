/*
 * Holds one context-menu entry's data. Title, Icon, IsEnabled and IsChecked are generated
 * observable properties that notify the view when they change. The other properties are plain and
 * raise no notification, and HasChildren is set on its own rather than derived from Children.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One entry of the chart's context menu (or a separator, or a submenu with Children).</summary>
public partial class ChartMenuItemViewModel : ObservableObject
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string? _icon;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isChecked;

    public string CommandName { get; set; } = string.Empty;
    public string? Shortcut { get; set; }
    public bool IsCheckable { get; set; }
    public string? Group { get; set; }
    public bool IsSeparator { get; set; }
    public ObservableCollection<ChartMenuItemViewModel> Children { get; set; } = new();
    public bool HasChildren { get; set; }
    public ICommand? ItemCommand { get; set; }
}
