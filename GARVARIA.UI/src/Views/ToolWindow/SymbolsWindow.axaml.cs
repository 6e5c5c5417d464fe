/*
 * Code-behind for a symbols tool window that passes tab, button and date-picker events to the
 * SymbolsWindowViewModel held in _viewModel. On load it either selects a requested symbol once the
 * view model's InitializationTask finishes, or picks a default entry from the category tree. The
 * date buttons open a calendar popup and merge the picked day with the existing time of day and
 * offset. Closing the window stops live ticks, and most handlers do nothing when _viewModel is
 * null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsWindow : Window
{
    /// <summary>
    /// Symbol to select on load; null or whitespace means the default category selection is used
    /// instead.
    /// </summary>
    private readonly string? _initialSymbolName;
    private SymbolsWindowViewModel? _viewModel;
    
    /// <summary>
    /// Chains to the one-argument constructor with null, so no symbol is requested on load.
    /// </summary>
    public SymbolsWindow()
        : this(null)
    {
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Stops live ticks before the base close logic runs, so updates are not left running for a
        // closed window.
        _viewModel?.StopLiveTicks();
        base.OnClosed(e);
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // If an initial symbol name is provided, wait for init and select it
        if (!string.IsNullOrWhiteSpace(_initialSymbolName))
        {
            // Exceptions from initialization are ignored so that the selection attempt and the
            // default fallback below still run.
            try
            {
                // Wait for ViewModel to finish initializing symbol list and saved categories
                await _viewModel.InitializationTask;
            }
            catch (System.Exception)
            {
                // Swallow - will fallback to default selection below
            }

            // A true result ends the handler, so a found symbol is never overridden by the default
            // category selection.
            if (_viewModel.SelectSymbolByName(_initialSymbolName))
            {
                // Selected the requested symbol
                return;
            }
        }
        
        // With an empty category list nothing is selected.
        if (_viewModel.Categories.Count > 0)
        {
            var firstCategory = _viewModel.Categories[0];
            if (firstCategory.Children != null && firstCategory.Children.Count > 0)
            {
                // Prefer the category at index 3
                SymbolCategoryItem? stocks = null;
                // The index-3 child is used only when more than three exist, so 5 children select
                // index 3 and 2 children select index 0.
                if (firstCategory.Children.Count > 3)
                    stocks = firstCategory.Children[3];
                else if (firstCategory.Children.Count > 0)
                    stocks = firstCategory.Children[0];
                
                // Goes one level deeper: the chosen child's first child wins, and the child itself
                // is selected only when it has no children.
                if (stocks?.Children != null && stocks.Children.Count > 0)
                {
                    _viewModel.SelectedCategory = stocks.Children[0];
                }
                else if (stocks != null)
                {
                    _viewModel.SelectedCategory = stocks;
                }
                else
                {
                    _viewModel.SelectedCategory = firstCategory;
                }
            }
            else
            {
                _viewModel.SelectedCategory = firstCategory;
            }
        }
    }
    
    private void OnTabChanged(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton radioButton)
            return;
            
        // Any radio button name not listed here falls back to "Specification".
        var tabName = radioButton.Name switch
        {
            "TabSpecification" => "Specification",
            "TabBars" => "Bars",
            "TabTicks" => "Ticks",
            _ => "Specification"
        };
        
        if (_viewModel != null)
        {
            _viewModel.SelectedTab = tabName;
        }
    }
    
    private async void OnShowSymbolClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;
        
        // If multiple symbols are selected, show all of them
        var selectedItems = new System.Collections.Generic.List<SymbolListItem>();
        // Only SymbolListItem entries are collected, and other selected objects are skipped.
        if (SymbolsDataGrid?.SelectedItems != null)
        {
            foreach (var item in SymbolsDataGrid.SelectedItems)
            {
                if (item is SymbolListItem symbol)
                    selectedItems.Add(symbol);
            }
        }
        
        // With no matching grid selection, the single-symbol ShowSymbol path is used instead of
        // the batch call.
        if (selectedItems.Count > 0)
        {
            await _viewModel.ShowSymbolsAsync(selectedItems);
        }
        else
        {
            _viewModel.ShowSymbol();
        }
    }
    
    private void OnHideSymbolClicked(object? sender, RoutedEventArgs e)
    {
        _viewModel?.HideSymbol();
    }
    
    private void OnShowAllClicked(object? sender, RoutedEventArgs e)
    {
        _viewModel?.ShowAllSymbolsInGroup();
    }
    
    private void OnHideAllClicked(object? sender, RoutedEventArgs e)
    {
        _viewModel?.HideAllSymbolsInGroup();
    }
    
    /// <summary>
    /// The symbol made on OK is listed by the view model (CustomSymbolCreatedMessage) and then
    /// selected here.
    /// </summary>
    private async void OnCreateCustomSymbolClicked(object? sender, RoutedEventArgs e)
    {
        var customSymbolWindow = new CustomSymbolWindow();
        // The symbol is selected only when the dialog returns true and its DataContext is the
        // expected view model, and surrounding whitespace is trimmed from ShortName first.
        if (await customSymbolWindow.ShowDialog<bool?>(this) == true && customSymbolWindow.DataContext is CustomSymbolWindowViewModel form)
            _viewModel?.SelectSymbolByName(form.ShortName.Trim());
    }
  
    private void OnOkClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    
    private async void OnRequestBarsClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            await _viewModel.LoadBarsDataAsync();
        }
    }
    
    private async void OnRequestTicksClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            await _viewModel.LoadTicksDataAsync();
        }
    }

    /// <summary>
    /// Only the date part changes: an existing 09:30 at +02:00 stays 09:30 at +02:00 on the newly
    /// picked day.
    /// </summary>
    private async void OnBarsFromDateClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // Store existing time before opening the picker
        var existing = _viewModel.BarsFromDate;

        // The current value, if any, is passed to the popup as its starting date.
        var popup = new CalendarPickerPopup(existing?.DateTime);
        await popup.ShowDialog(this);

        // Closing the popup without picking leaves BarsFromDate unchanged.
        if (popup.PickedDate.HasValue)
        {
            // Without an existing value the new time is midnight, and the offset is the current
            // local one.
            var timeOfDay = existing?.TimeOfDay ?? System.TimeSpan.Zero;
            // The Kind is set to Unspecified because the DateTimeOffset constructor throws when a
            // Utc or Local DateTime does not match the given offset.
            var combined = System.DateTime.SpecifyKind(popup.PickedDate.Value.Date + timeOfDay, System.DateTimeKind.Unspecified);
            _viewModel.BarsFromDate = new System.DateTimeOffset(combined, existing?.Offset ?? System.DateTimeOffset.Now.Offset);

        }
    }

    private async void OnBarsToDateClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // Works like OnBarsFromDateClicked, but reads and writes BarsToDate.
        var existing = _viewModel.BarsToDate;

        var popup = new CalendarPickerPopup(existing?.DateTime);
        await popup.ShowDialog(this);

        if (popup.PickedDate.HasValue)
        {
            var timeOfDay = existing?.TimeOfDay ?? System.TimeSpan.Zero;
            var combined = System.DateTime.SpecifyKind(popup.PickedDate.Value.Date + timeOfDay, System.DateTimeKind.Unspecified);
            _viewModel.BarsToDate = new System.DateTimeOffset(combined, existing?.Offset ?? System.DateTimeOffset.Now.Offset);
        }
    }

    private async void OnTicksFromDateClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // Works like OnBarsFromDateClicked, but reads and writes TicksFromDate.
        var existing = _viewModel.TicksFromDate;

        var popup = new CalendarPickerPopup(existing?.DateTime);
        await popup.ShowDialog(this);

        if (popup.PickedDate.HasValue)
        {
            var timeOfDay = existing?.TimeOfDay ?? System.TimeSpan.Zero;
            var combined = System.DateTime.SpecifyKind(popup.PickedDate.Value.Date + timeOfDay, System.DateTimeKind.Unspecified);
            _viewModel.TicksFromDate = new System.DateTimeOffset(combined, existing?.Offset ?? System.DateTimeOffset.Now.Offset);
        }
    }

    private async void OnTicksToDateClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        // Works like OnBarsFromDateClicked, but reads and writes TicksToDate.
        var existing = _viewModel.TicksToDate;

        var popup = new CalendarPickerPopup(existing?.DateTime);
        await popup.ShowDialog(this);

        if (popup.PickedDate.HasValue)
        {
            var timeOfDay = existing?.TimeOfDay ?? System.TimeSpan.Zero;
            var combined = System.DateTime.SpecifyKind(popup.PickedDate.Value.Date + timeOfDay, System.DateTimeKind.Unspecified);
            // If the popup is cancelled, TicksToDate keeps its previous value.
            _viewModel.TicksToDate = new System.DateTimeOffset(combined, existing?.Offset ?? System.DateTimeOffset.Now.Offset);
        }
    }
}
