/*
 * Keeps one chart's indicators in ActiveIndicators, one item per Instance.Id. Each change to that
 * list, or to an item, is followed by the matching event for the chart. UpdateIndicator and
 * RequestSettings only raise events and leave the list alone. UpdateAllIndicators hands every
 * item's instance to IndicatorService along with the candles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models;
using GARVARIA.Domain.Models.Indicators;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.ViewModels;

/// <summary>One indicator on a chart: its instance (inputs, styles, values) and its definition.</summary>
public partial class IndicatorItemViewModel : ObservableObject
{
    public IndicatorItemViewModel(IndicatorInstance instance, IndicatorDefinition definition)
    {
        Instance = instance;
        Definition = definition;
        // The checkbox starts from the instance; SetVisibility later writes both places.
        _isVisible = instance.IsVisible;
    }

    public IndicatorInstance Instance { get; }
    public IndicatorDefinition Definition { get; }
    /// <summary>
    /// Falls back to the indicator's Type when the display name is null or empty.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Instance.DisplayName) ? Instance.Type : Instance.DisplayName;

    [ObservableProperty]
    private bool _isVisible;

    /// <summary>Tells bindings that every property may have changed (after a recalculation).</summary>
    public void RefreshProperties() => OnPropertyChanged(string.Empty);
}

/// <summary>
/// The indicators of one chart. Adding, updating, removing and showing/hiding raise the events the
/// chart renders from; new candles recalculate every indicator through the IndicatorService.
/// </summary>
public class IndicatorManagerViewModel
{
    /// <summary>
    /// Null when App.Services has no IndicatorService registered; recalculation is then skipped.
    /// </summary>
    private readonly IndicatorService? _indicatorService;
    private string? _lastSymbol;

    public IndicatorManagerViewModel()
        : this(App.Services?.GetService<IndicatorService>())
    {
    }

    public IndicatorManagerViewModel(IndicatorService? indicatorService)
    {
        _indicatorService = indicatorService;
    }

    public ObservableCollection<IndicatorItemViewModel> ActiveIndicators { get; } = new();

    public event Action<IndicatorInstance>? OnIndicatorAdded;
    public event Action<Guid>? OnIndicatorRemoved;
    public event Action<IndicatorInstance>? OnIndicatorUpdated;
    public event Action<Guid, bool>? OnIndicatorVisibilityChanged;
    public event Action<IndicatorInstance, IndicatorDefinition>? OnIndicatorSettingsRequested;

    public void AddIndicator(IndicatorInstance instance, IndicatorDefinition definition)
    {
        // A second add with the same Id is dropped silently, with no event.
        if (instance == null || definition == null || ActiveIndicators.Any(i => i.Instance.Id == instance.Id))
            return;
        ActiveIndicators.Add(new IndicatorItemViewModel(instance, definition));
        OnIndicatorAdded?.Invoke(instance);
    }

    public void UpdateIndicator(IndicatorInstance instance)
    {
        if (instance == null) return;
        // Raised for any instance passed in, listed or not, after it is stamped with UTC time.
        instance.ModifiedAt = DateTime.UtcNow;
        OnIndicatorUpdated?.Invoke(instance);
    }

    public void RemoveIndicator(Guid id)
    {
        var item = ActiveIndicators.FirstOrDefault(i => i.Instance.Id == id);
        // An unknown Id changes nothing and raises no event.
        if (item == null) return;
        ActiveIndicators.Remove(item);
        OnIndicatorRemoved?.Invoke(id);
    }

    public void SetVisibility(Guid id, bool visible)
    {
        var item = ActiveIndicators.FirstOrDefault(i => i.Instance.Id == id);
        if (item == null) return;
        item.IsVisible = visible;
        // The instance is updated as well as the row, so whatever reads the instance sees the same
        // visibility.
        item.Instance.IsVisible = visible;
        OnIndicatorVisibilityChanged?.Invoke(id, visible);
    }

    public void RequestSettings(Guid id)
    {
        var item = ActiveIndicators.FirstOrDefault(i => i.Instance.Id == id);
        if (item != null)
            OnIndicatorSettingsRequested?.Invoke(item.Instance, item.Definition);
    }

    public void ClearAll()
    {
        // The ToList snapshot is needed because RemoveIndicator changes the collection being
        // looped; each indicator raises its own OnIndicatorRemoved.
        foreach (var id in ActiveIndicators.Select(i => i.Instance.Id).ToList())
            RemoveIndicator(id);
    }

    public string? GetLastSymbol() => _lastSymbol;

    /// <summary>
    /// Only stored here and returned by GetLastSymbol.
    /// </summary>
    public void SetLastSymbol(string symbol) => _lastSymbol = symbol;

    /// <summary>Recalculates every indicator on the given candles.</summary>
    public void UpdateAllIndicators(List<OHLCData> candles)
    {
        if (_indicatorService == null || candles == null || candles.Count == 0)
            return;
        // Iterates over a copy, so event handlers that change the list during a calculation do not
        // break the loop.
        foreach (var item in ActiveIndicators.ToList())
        {
            try
            {
                _indicatorService.CalculateIndicator(item.Instance, candles);
            }
            catch (Exception ex)
            {
                // A failing indicator is written to the console and the remaining ones are still
                // calculated.
                Console.WriteLine($"[Indicators] Recalculating {item.Instance.Type} failed: {ex.Message}");
            }
        }
    }
}
