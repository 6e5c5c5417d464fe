/*
 * Holds the data for one menu entry, which can nest child entries of the same type. Only Title,
 * Icon, Shortcut, IsChecked and IsEnabled raise change notifications; bindings do not see later
 * changes to the other properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace GARVARIA.UI.ViewModels;

public class TradeMenuItemViewModel : ObservableObject
{
    /// <summary>
    /// Items start enabled unless a caller turns them off.
    /// </summary>
    private bool _isEnabled = true;
    private bool _isChecked;
    private string _title = string.Empty;
    private string _icon;
    private string _shortcut;

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Icon { get => _icon; set => SetProperty(ref _icon, value); }
    public string Shortcut { get => _shortcut; set => SetProperty(ref _shortcut, value); }
    public string CommandName { get; set; }
    public bool IsSeparator { get; set; }
    public bool IsCheckable { get; set; }
    public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
    public bool HasChildren { get; set; }
    public string Group { get; set; }
    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    /// <summary>
    /// Assigning a new collection raises no notification, but adds and removes inside the
    /// collection are observed.
    /// </summary>
    public ObservableCollection<TradeMenuItemViewModel> Children { get; set; }
    public ICommand ItemCommand { get; set; }
}
