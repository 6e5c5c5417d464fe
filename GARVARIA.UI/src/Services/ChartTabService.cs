/*
 * Holds one shared list of ChartTabViewModel instances and the active one. AddTab activates the
 * tab it adds, removing the active tab activates the last remaining tab or null, and
 * OnActiveTabChanged fires only when the active reference really changes. The list is locked, but
 * _activeTab is read and written outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services;

/// <summary>
/// The chart tabs (charts docked as tabs rather than MDI windows) and which one is active.
/// </summary>
public sealed class ChartTabService
{
    public static ChartTabService Instance { get; } = new();

    private readonly List<ChartTabViewModel> _tabs = new();
    private ChartTabViewModel? _activeTab;

    private ChartTabService() { }

    public event EventHandler<ChartTabViewModel?>? OnActiveTabChanged;

    public void AddTab(ChartTabViewModel tab)
    {
        lock (_tabs)
        {
            // A tab already in the list is not added again, but it is still activated.
            if (!_tabs.Contains(tab))
                _tabs.Add(tab);
        }
        SetActiveTab(tab);
    }

    public void RemoveTab(ChartTabViewModel tab)
    {
        lock (_tabs)
            _tabs.Remove(tab);
        if (ReferenceEquals(_activeTab, tab))
            SetActiveTab(GetAllTabs().LastOrDefault());
    }

    public void SetActiveTab(ChartTabViewModel? tab)
    {
        if (ReferenceEquals(_activeTab, tab))
            return;
        _activeTab = tab;
        OnActiveTabChanged?.Invoke(this, tab);
    }

    public ChartTabViewModel? GetActiveChartTab() => _activeTab;

    public List<ChartTabViewModel> GetAllTabs()
    {
        // Returns a copy taken under the lock, so callers can iterate it while tabs change.
        lock (_tabs)
            return _tabs.ToList();
    }
}
