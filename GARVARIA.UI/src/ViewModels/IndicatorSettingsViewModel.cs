using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The indicator settings dialog: one row per input and style of the definition, and the extra
/// lines (levels) of an indicator whose definition has a level-list input. Save writes the edited
/// values back into the instance and hands it to OnSaveRequested; Cancel only closes.
/// </summary>
public partial class IndicatorSettingsViewModel : ObservableObject
{
    private IndicatorInstance? _instance;
    private IndicatorDefinition? _definition;
    private string? _levelsInputName;

    [ObservableProperty]
    private string _title = "Indicator Settings";

    public IndicatorSettingsViewModel()
    {
        Inputs.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasInputs));
        Styles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasStyles));
        Levels.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLevels));
    }

    public ObservableCollection<IndicatorInputViewModel> Inputs { get; } = new();
    public ObservableCollection<IndicatorStyleViewModel> Styles { get; } = new();
    public ObservableCollection<IndicatorLevelViewModel> Levels { get; } = new();

    public bool HasInputs => Inputs.Count > 0;
    public bool HasStyles => Styles.Count > 0;
    public bool HasLevels => Levels.Count > 0;
    public bool SupportsLevels => _levelsInputName != null;

    public event Action<IndicatorInstance>? OnSaveRequested;
    public event Action? OnCloseRequested;

    public void Initialize(IndicatorInstance instance, IndicatorDefinition definition)
    {
        _instance = instance;
        _definition = definition;
        Title = $"{definition.DisplayName} Settings";
        _levelsInputName = definition.Inputs.FirstOrDefault(i => i.Type == IndicatorInputType.IndicatorLevelList)?.Name;
        OnPropertyChanged(nameof(SupportsLevels));
        Fill(useDefaults: false);
    }

    /// <summary>
    /// Rows from the instance's values, or from the definition's defaults where the instance has
    /// none (or when resetting). Levels are copied, so Cancel leaves the instance's list untouched.
    /// </summary>
    private void Fill(bool useDefaults)
    {
        Inputs.Clear();
        Styles.Clear();
        Levels.Clear();
        if (_definition == null || _instance == null) return;

        foreach (var input in _definition.Inputs.OrderBy(i => i.Order))
        {
            var value = !useDefaults && _instance.InputValues.TryGetValue(input.Name, out var v) ? v : input.DefaultValue;
            if (input.Type == IndicatorInputType.IndicatorLevelList)
            {
                foreach (var level in value as List<IndicatorLevel> ?? new List<IndicatorLevel>())
                    Levels.Add(new IndicatorLevelViewModel(level));
            }
            else
            {
                Inputs.Add(new IndicatorInputViewModel { Definition = input, CurrentValue = value });
            }
        }

        foreach (var style in _definition.Styles.OrderBy(s => s.Order))
        {
            var value = !useDefaults && _instance.StyleValues.TryGetValue(style.Name, out var v) ? v : style.DefaultValue;
            Styles.Add(new IndicatorStyleViewModel { Definition = style, CurrentValue = value });
        }
    }

    [RelayCommand]
    private void AddLevel()
    {
        // A level's value is a period offset from the main line; each new one goes 10 further.
        var offset = Levels.Count == 0 ? 10 : Levels.Max(l => l.PeriodOffset) + 10;
        Levels.Add(new IndicatorLevelViewModel(new IndicatorLevel { Value = offset }));
    }

    [RelayCommand]
    private void RemoveLine(IndicatorLevelViewModel? level)
    {
        if (level != null)
            Levels.Remove(level);
    }

    [RelayCommand]
    private void ResetToDefaults() => Fill(useDefaults: true);

    [RelayCommand]
    private void Cancel() => OnCloseRequested?.Invoke();

    [RelayCommand]
    private void Save()
    {
        if (_instance != null)
        {
            foreach (var input in Inputs.Where(i => i.CurrentValue != null))
                _instance.InputValues[input.Definition.Name] = input.CurrentValue!;
            foreach (var style in Styles.Where(s => s.CurrentValue != null))
                _instance.StyleValues[style.Definition.Name] = style.CurrentValue!;
            if (_levelsInputName != null)
                _instance.InputValues[_levelsInputName] = Levels.Select(l => l.ToLevel()).ToList();
            OnSaveRequested?.Invoke(_instance);
        }
        OnCloseRequested?.Invoke();
    }
}

/// <summary>
/// One extra line of an indicator with a level list (e.g. a moving average at period + offset).
/// </summary>
public partial class IndicatorLevelViewModel : ObservableObject
{
    public IndicatorLevelViewModel(IndicatorLevel level)
    {
        _periodOffset = level.Value;
        _lineColor = level.LineColor;
        _lineStyle = level.LineStyle;
        _lineWidth = level.LineWidth;
        _description = level.Description;
        _isVisible = level.IsVisible;
    }

    [ObservableProperty] private int _periodOffset;
    [ObservableProperty] private string _lineColor;
    [ObservableProperty] private string _lineStyle;
    [ObservableProperty] private int _lineWidth;
    [ObservableProperty] private string _description;
    [ObservableProperty] private bool _isVisible;

    public IndicatorLevel ToLevel() => new()
    {
        Value = PeriodOffset,
        LineColor = LineColor,
        LineStyle = LineStyle,
        LineWidth = LineWidth,
        Description = Description,
        IsVisible = IsVisible
    };
}
