/*
 * Shows indicator oscillators as stacked panes in a grid: each pane gets its own row, and every
 * pane after the first also gets a draggable splitter row above it. Three dictionaries keyed by
 * indicator instance Id hold the panes, their splitters and their latest settings. One lock guards
 * these dictionaries and the grid edits. Adding a pane builds its row, wires its button events and
 * reveals the container on the first pane, then posts chart-sync registration to the UI thread.
 * Removing a pane undoes this, shifts the rows below it up and hides the container again once no
 * panes are left.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Manages multiple oscillator panes with proper synchronization
/// </summary>
public partial class OscillatorPaneManager
{
    private readonly ChartSynchronizationManager _chartSyncManager;
    private readonly ChartView _chartView;
    private readonly Grid _container;
    /// <summary>
    /// Guards the three dictionaries and the grid's rows and children. Pane event handlers and
    /// dispatcher callbacks take it again, and Monitor is reentrant, so a close request that runs
    /// while the lock is held does not deadlock.
    /// </summary>
    private readonly object _collectionLock = new();
    private readonly CrosshairSyncManager? _crosshairSyncManager;
    private readonly Avalonia.Controls.RowDefinition? _mainChartRow;
    private readonly GridSplitter? _mainOscillatorSplitter;
    private readonly ChartSyncManager? _newChartSyncManager;
    private readonly RowDefinition? _oscillatorContainerRow;
    private readonly RowDefinition? _sharedAxisRow; // Reference to shared axis row
    private readonly Dictionary<Guid, OscillatorPaneControl> _oscillatorPanes = new();
    /// <summary>
    /// Holds an entry only for panes added while another pane already existed. That splitter sits
    /// in the row directly above its pane.
    /// </summary>
    private readonly Dictionary<Guid, GridSplitter> _oscillatorSplitters = new();
    /// <summary>
    /// Keeps the newest instance and definition for each pane, so the settings handler wired once
    /// at creation still reads current values after later updates.
    /// </summary>
    private readonly Dictionary<Guid, (IndicatorInstance Instance, IndicatorDefinition Definition)> _oscillatorSettings = new();

    public OscillatorPaneManager(Grid container, ChartView chartView, Avalonia.Controls.RowDefinition mainChartRow, ChartSynchronizationManager chartSyncManager, RowDefinition? oscillatorContainerRow = null, GridSplitter? mainOscillatorSplitter = null, ChartSyncManager? newChartSyncManager = null, CrosshairSyncManager? crosshairSyncManager = null, RowDefinition? sharedAxisRow = null)
    {
        _container = container;
        _chartView = chartView;
        _mainChartRow = mainChartRow;
        _chartSyncManager = chartSyncManager;
        _oscillatorContainerRow = oscillatorContainerRow;
        _mainOscillatorSplitter = mainOscillatorSplitter;
        _newChartSyncManager = newChartSyncManager;
        _crosshairSyncManager = crosshairSyncManager;
        _sharedAxisRow = sharedAxisRow; // Initialize new field
    }

    /// <summary>
    /// Adds or updates an oscillator pane
    /// </summary>
    public void AddOrUpdateOscillator(IndicatorInstance instance, IndicatorDefinition definition)
    {
        lock (_collectionLock)
        {
            var displayName = instance.DisplayName;

            // An existing pane is re-initialised in place, with no new row and no new handlers.
            // Returning here also skips the posted sync registration, so a pane is never
            // registered twice.
            if (_oscillatorPanes.ContainsKey(instance.Id))
            {
                _oscillatorPanes[instance.Id].Initialize(instance, definition, displayName);
                _oscillatorSettings[instance.Id] = (instance, definition);
                return;
            }

            var pane = new OscillatorPaneControl();
            pane.Initialize(instance, definition, displayName);

            pane.OnCloseRequested += (s, e) => RemoveOscillator(instance.Id);
            // Reads the stored settings under the lock. If the entry is already gone, it falls
            // back to the pair captured when the pane was created.
            pane.OnSettingsRequested += (s, e) =>
            {
                (IndicatorInstance Instance, IndicatorDefinition Definition) current;
                lock (_collectionLock)
                    current = _oscillatorSettings.GetValueOrDefault(instance.Id, (instance, definition));
                ShowSettings(current.Instance, current.Definition);
            };
            pane.OnMaximizeRequested += (s, e) => MaximizePane(instance.Id);
            pane.OnMinimizeRequested += (s, e) => RestoreAllPanes();

            // Add XAxisChanged event handler for chart extension
            pane.OnXAxisChanged += (s, axisLimits) =>
            {
                // The pane's reported axis tuple is forwarded to every chart the newer sync
                // manager tracks, so panning one oscillator moves the others.
                _newChartSyncManager?.SyncAllCharts(axisLimits.Item1, axisLimits.Item2);
            };

            // Rows are always appended at the bottom. For example, with two panes the rows are
            // pane 0, splitter 1 and pane 2, so the count is 3: the new splitter goes in row 3 and
            // the new pane in row 4.
            var rowIndex = _container.RowDefinitions.Count;

            // The first pane gets no splitter. Later splitters are stored under the new pane's Id,
            // which RemoveOscillator relies on to find the row above the pane.
            if (_oscillatorPanes.Count > 0)
            {
                _container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var splitter = new GridSplitter
                {
                    Height = 6,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = new SolidColorBrush(Color.Parse("#2D2D2D")),
                    ResizeDirection = GridResizeDirection.Rows,
                    ShowsPreview = true,
                    ZIndex = 100,
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth)
                };
                Grid.SetRow(splitter, rowIndex);
                _container.Children.Add(splitter);
                _oscillatorSplitters[instance.Id] = splitter;
                rowIndex++;
            }

            // New panes start at 300 px. The 30 px minimum matches the collapsed height that
            // MaximizePane uses.
            _container.RowDefinitions.Add(new RowDefinition(new GridLength(300, GridUnitType.Pixel))
            {
                MinHeight = 30
            });

            Grid.SetRow(pane, rowIndex);
            _container.Children.Add(pane);
            _oscillatorPanes[instance.Id] = pane;

            // Only the first pane changes the outer layout. It shows the container and splits the
            // main chart and oscillator area 2:1.
            if (_oscillatorPanes.Count == 1)
            {
                // ENABLE THE OSCILLATOR CONTAINER
                _container.IsVisible = true;
                if (_mainOscillatorSplitter != null) _mainOscillatorSplitter.IsVisible = true;

                if (_mainChartRow != null)
                    _mainChartRow.Height = new GridLength(2, GridUnitType.Star);

                if (_oscillatorContainerRow != null)
                    _oscillatorContainerRow.Height = new GridLength(1, GridUnitType.Star);

                // Show shared axis row when first oscillator is added
                if (_sharedAxisRow != null)
                    _sharedAxisRow.Height = GridLength.Auto;

                // SHOW AXES ON MAIN CHART AND ALL OSCILLATORS
                _chartView.ToggleAxisVisibility(true);
            }

            _crosshairSyncManager?.RefreshAllCrosshairs();
        }
        // Defer subscriptions until the visual tree is ready
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var plot = GetPane(instance.Id)?.GetPlot();
            if (plot != null)
            {
                _chartSyncManager.RegisterChart($"oscillator_{instance.Id}", plot, instance.DisplayName);
                _newChartSyncManager?.AddOscillatorChart(plot);
                _crosshairSyncManager?.AddOscillatorChart(plot, GetPane(instance.Id)); // Subscribe for hover
            }
        });
    }

    /// <summary>
    /// Removes an oscillator pane
    /// </summary>
    public void RemoveOscillator(Guid instanceId)
    {
        lock (_collectionLock)
        {
            if (!_oscillatorPanes.TryGetValue(instanceId, out var pane))
                return;

            // The row is read before the pane leaves the grid, because it drives both the row
            // deletion and the shift below.
            var rowIndex = Grid.GetRow(pane);
            var hasSplitter = _oscillatorSplitters.ContainsKey(instanceId);

            _container.Children.Remove(pane);
            _oscillatorPanes.Remove(instanceId);
            _oscillatorSettings.Remove(instanceId);
            _newChartSyncManager?.RemoveOscillatorChart(pane.GetPlot());
            _crosshairSyncManager?.RemoveOscillatorChart(pane.GetPlot());

            if (hasSplitter && _oscillatorSplitters.TryGetValue(instanceId, out var splitter))
            {
                _container.Children.Remove(splitter);
                _oscillatorSplitters.Remove(instanceId);
            }

            // The pane row is deleted before the splitter row above it, so the splitter's index
            // rowIndex - 1 still points at the right row.
            if (rowIndex >= 0 && rowIndex < _container.RowDefinitions.Count)
            {
                _container.RowDefinitions.RemoveAt(rowIndex);
                if (hasSplitter && rowIndex - 1 >= 0 && rowIndex - 1 < _container.RowDefinitions.Count)
                    _container.RowDefinitions.RemoveAt(rowIndex - 1);
            }

            // Children below the removed rows move up by one or two. Example: in rows 0 to 4
            // (pane, splitter, pane, splitter, pane), removing the pane in row 2 also removes
            // splitter row 1, so the splitter in row 3 moves to row 1 and the pane in row 4 moves
            // to row 2.
            int rowsToRemove = hasSplitter ? 2 : 1;
            foreach (var child in _container.Children)
            {
                var childRow = Grid.GetRow(child);
                if (childRow > rowIndex)
                    Grid.SetRow(child, childRow - rowsToRemove);
            }

            // Clean up oscillator references from indicator manager
            _chartView.GetChartController().GetIndicatorManager()?.RemoveIndicator(instanceId);

            // Reverses the first-add layout: the container and its splitter are hidden, the
            // oscillator and shared axis rows collapse to zero, and the main chart takes the full
            // height.
            if (_oscillatorPanes.Count == 0)
            {
                // DISABLE THE OSCILLATOR CONTAINER
                _container.IsVisible = false;
                if (_mainOscillatorSplitter != null) _mainOscillatorSplitter.IsVisible = false;

                if (_oscillatorContainerRow != null)
                    _oscillatorContainerRow.Height = new GridLength(0);

                // Hide shared axis row when no oscillators remain
                if (_sharedAxisRow != null)
                    _sharedAxisRow.Height = new GridLength(0);

                if (_mainChartRow != null)
                    _mainChartRow.Height = new GridLength(1, GridUnitType.Star);

                // HIDE AXES ON MAIN CHART (oscillators are already removed)
                _chartView.ToggleAxisVisibility(false);
            }

            _crosshairSyncManager?.RefreshAllCrosshairs();
        }

        // Unregistration is posted to the UI thread outside the lock, mirroring the deferred
        // registration in AddOrUpdateOscillator.
        Dispatcher.UIThread.Post(() =>
        {
            _chartSyncManager.UnregisterChart($"oscillator_{instanceId}");
        });
    }

    /// <summary>
    /// Gets an oscillator pane by ID
    /// </summary>
    public OscillatorPaneControl? GetPane(Guid instanceId)
    {
        // Returns null when no pane has that Id.
        lock (_collectionLock)
        {
            return _oscillatorPanes.GetValueOrDefault(instanceId);
        }
    }

    /// <summary>
    /// Removes all oscillator panes
    /// </summary>
    public void ClearAll()
    {
        lock (_collectionLock)
        {
            // Unlike RemoveOscillator, this unregisters from all three sync managers at once,
            // while the lock is held.
            foreach (var id in _oscillatorPanes.Keys)
            {
                _chartSyncManager.UnregisterChart($"oscillator_{id}");
                _newChartSyncManager?.RemoveOscillatorChart(_oscillatorPanes[id].GetPlot());
                _crosshairSyncManager?.RemoveOscillatorChart(_oscillatorPanes[id].GetPlot());
            }

            // ToList takes a copy of the values before the grid children are edited.
            foreach (var pane in _oscillatorPanes.Values.ToList())
                _container.Children.Remove(pane);

            foreach (var splitter in _oscillatorSplitters.Values.ToList())
                _container.Children.Remove(splitter);

            _oscillatorPanes.Clear();
            _oscillatorSplitters.Clear();
            _oscillatorSettings.Clear();
            // Clears every row definition of the container, so the next added pane starts again at
            // row 0 with no splitter.
            _container.RowDefinitions.Clear();

            _container.IsVisible = false;
            if (_mainOscillatorSplitter != null) _mainOscillatorSplitter.IsVisible = false;

            // The splitter, oscillator container row and shared axis row are hidden, and the main
            // chart row takes the full height.
            if (_oscillatorContainerRow != null)
                _oscillatorContainerRow.Height = new GridLength(0);
            if (_sharedAxisRow != null)
                _sharedAxisRow.Height = new GridLength(0);
            if (_mainChartRow != null)
                _mainChartRow.Height = new GridLength(1, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Removes all oscillator panes (as ClearAll)
    /// </summary>
    public void Clear() => ClearAll();

    /// <summary>
    /// Applies theme to all oscillator panes
    /// </summary>
    public void ApplyTheme()
    {
        lock (_collectionLock)
        {
            // Works on a snapshot, so a pane's own handling of the theme change can't disturb the
            // loop over the dictionary.
            foreach (var pane in _oscillatorPanes.Values.ToList())
            {
                pane.ApplyTheme();
            }
        }
    }

    /// <summary>
    /// Synchronizes X-axis with all oscillator panes
    /// </summary>
    public void SynchronizeXAxis(double xMin, double xMax)
    {
        lock (_collectionLock)
        {
            // Pushes the same visible X range to every pane, for example one driven by the main
            // chart.
            foreach (var pane in _oscillatorPanes.Values.ToList())
            {
                pane.SynchronizeXAxis(xMin, xMax);
            }
        }
    }

    /// <summary>
    /// Refreshes all oscillator panes
    /// </summary>
    public void RefreshAllPanes()
    {
        // No longer needed with AvaPlot
    }

    /// <summary>
    /// Clears each pane's plotted data and user-set axis limits but keeps the panes, their rows and
    /// their registrations. The crosshairs are refreshed afterwards, outside the lock.
    /// </summary>
    public void ClearAndResetAllPanes()
    {
        lock (_collectionLock)
        {
            foreach (var pane in _oscillatorPanes.Values.ToList())
            {
                pane.ClearPlot();
                pane.ResetUserAxisLimits();
            }
        }
        // Refresh crosshairs after clearing to update vlines
        _crosshairSyncManager?.RefreshAllCrosshairs();
    }

    /// <summary>
    /// Only the instance Id is passed on. The indicator manager decides how settings are shown.
    /// </summary>
    private void ShowSettings(IndicatorInstance instance, IndicatorDefinition definition)
    {
        _chartView.GetChartController().GetIndicatorManager()?.RequestSettings(instance.Id);
    }

    /// <summary>
    /// Collapses every other pane to a 30 px row and gives the chosen pane a 1-star row, so it
    /// takes all space left after those fixed rows and the 50 px main chart.
    /// </summary>
    private void MaximizePane(Guid instanceId)
    {
        lock (_collectionLock)
        {
            if (!_oscillatorPanes.TryGetValue(instanceId, out var pane))
                return;

            foreach (var kvp in _oscillatorPanes)
            {
                var currentPaneControl = kvp.Value;
                var currentRow = Grid.GetRow(currentPaneControl);

                if (kvp.Key != instanceId)
                {
                    currentPaneControl.Collapse();
                    // Guards against a pane whose stored row index is past the current row count,
                    // where indexing RowDefinitions would throw.
                    if (currentRow < _container.RowDefinitions.Count)
                    {
                        _container.RowDefinitions[currentRow].Height = new GridLength(30, GridUnitType.Pixel);
                    }
                }
                else
                {
                    currentPaneControl.Restore();
                    if (currentRow < _container.RowDefinitions.Count)
                    {
                        _container.RowDefinitions[currentRow].Height = new GridLength(1, GridUnitType.Star);
                    }
                }
            }

            if (_mainChartRow != null)
                _mainChartRow.Height = new GridLength(50, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// Returns every pane to 300 px and the outer rows to the 2:1 ratio set when the first pane was
    /// added. Row heights the user dragged with the splitters are lost.
    /// </summary>
    private void RestoreAllPanes()
    {
        lock (_collectionLock)
        {
            foreach (var kvp in _oscillatorPanes)
            {
                kvp.Value.Restore();
                var row = Grid.GetRow(kvp.Value);
                if (row < _container.RowDefinitions.Count)
                {
                    _container.RowDefinitions[row].Height = new GridLength(300, GridUnitType.Pixel);
                }
            }

            if (_mainChartRow != null)
                _mainChartRow.Height = new GridLength(2, GridUnitType.Star);
            if (_oscillatorContainerRow != null)
                _oscillatorContainerRow.Height = new GridLength(1, GridUnitType.Star);
        }
    }
}
