using Avalonia.Controls;
using Avalonia.Input;
using SysIO = System.IO;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class ConfigurableToolbarView : UserControl
{
    public ConfigurableToolbarView()
    {
        InitializeComponent();
        // Loaded can fire again each time the control re-enters the visual tree, so normalization
        // runs on every load, not just the first.
        Loaded += ConfigurableToolbarView_Loaded;
        Unloaded += OnUnloaded;
    }

    private void ConfigurableToolbarView_Loaded(object? sender, RoutedEventArgs e)
    {
        // Workspace restore can reconstruct fresh toolbar row VMs after view creation.
        // Re-run initial layout once on load to normalize any stale snapshot values.
        if (DataContext is ToolbarModuleViewModel vm)
        {
            // Skipped when DataContext is not yet a ToolbarModuleViewModel; rows then keep
            // whatever snapshot values were restored.
            vm.NormalizeInitialRowsAfterLayoutChanged();
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        Cleanup();
    }

    private void Cleanup()
    {
        // Detach ViewModel event handlers
        if (DataContext is ToolbarModuleViewModel vm)
        {
            vm.DetachHandlers();
        }

        // Clear per-instance caches
        ButtonToItemMap.Clear();
        // The maps start empty after unload, so any later reload must fill them again.
        ToggleToItemMap.Clear();
        MenuToItemMap.Clear();
        TextBoxToItemMap.Clear();
    }
}
