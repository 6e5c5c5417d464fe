/*
 * Gives a Fibonacci drawing's settings dialog a private copy of the settings to edit. Initialize
 * clones the caller's settings and loads the form fields from the clone. Save parses the level
 * list, writes every field into the clone, then raises OnSaveRequested and OnCloseRequested in
 * that order. Cancel raises only OnCloseRequested, so the caller's object is never changed.
 */
using System;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Settings dialog of a Fibonacci drawing: edits a copy of the drawing's settings; Save hands the
/// copy back (the levels as a comma-separated list of fractions), Cancel drops it.
/// </summary>
public partial class FibonacciSettingsViewModel : ObservableObject
{
    private FibonacciDrawingSettings _settings = new();

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _levelsText = string.Empty;
    [ObservableProperty] private bool _showLevelLabels;
    [ObservableProperty] private bool _showPercentages;
    [ObservableProperty] private bool _showPrices;
    [ObservableProperty] private bool _extendLevels;
    [ObservableProperty] private string? _errorMessage;

    public event Action<FibonacciDrawingSettings>? OnSaveRequested;
    public event Action? OnCloseRequested;

    public void Initialize(FibonacciDrawingSettings settings)
    {
        // Clone returns object, hence the cast. Later edits go to this copy, not to the object the
        // caller passed in.
        _settings = (FibonacciDrawingSettings)settings.Clone();
        Name = _settings.Name;
        // Invariant culture keeps "0.618" from becoming "0,618" under a comma-decimal locale,
        // which would break the comma split in Save; [0, 0.382, 1] shows as "0, 0.382, 1".
        LevelsText = string.Join(", ", _settings.Levels.Select(l => l.ToString(CultureInfo.InvariantCulture)));
        ShowLevelLabels = _settings.ShowLevelLabels;
        ShowPercentages = _settings.ShowPercentages;
        ShowPrices = _settings.ShowPrices;
        ExtendLevels = _settings.ExtendLevels;
    }

    [RelayCommand]
    private void Save()
    {
        // Blank and padded pieces are dropped, so "0, , 0.5," yields ["0", "0.5"].
        var parts = LevelsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An entry that does not parse becomes NaN, so a single bad piece fails the whole save:
        // "0, abc" gives [0, NaN].
        var levels = parts.Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToList();
        // Empty text (count 0) and any NaN, including a typed "NaN", stop the save with no event
        // raised.
        if (levels.Count == 0 || levels.Any(double.IsNaN))
        {
            ErrorMessage = "Levels must be numbers separated by commas, e.g. 0, 0.382, 0.618, 1";
            return;
        }

        _settings.Name = Name;
        _settings.Levels = levels;
        _settings.ShowLevelLabels = ShowLevelLabels;
        _settings.ShowPercentages = ShowPercentages;
        _settings.ShowPrices = ShowPrices;
        _settings.ExtendLevels = ExtendLevels;
        OnSaveRequested?.Invoke(_settings);
        OnCloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => OnCloseRequested?.Invoke();
}
