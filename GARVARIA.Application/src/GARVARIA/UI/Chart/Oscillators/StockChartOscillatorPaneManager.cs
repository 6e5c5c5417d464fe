/*
 * Keeps a stack of oscillator panes inside one Grid and relays crosshair and wheel input between
 * the panes and the owner. Each pane gets one star-sized row, and an auto-height splitter row sits
 * between neighbouring panes. The two AddOrUpdate methods create or refresh a pane by instance id
 * and share AddPaneToLayout. Removing a pane rebuilds every row from _paneOrder, so row indices
 * stay contiguous. The pane map, splitter map and order list all use the id as key and are changed
 * together; the grid is shown when the first pane arrives and hidden when the last one leaves.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.UI.Chart.Oscillators;

public class StockChartOscillatorPaneManager
{
    private readonly Grid _container;
    private readonly Dictionary<Guid, OscillatorPane> _oscillatorPanes = new();
    /// <summary>
    /// Keyed by the id of the pane directly below the splitter; the first pane in order has no
    /// entry.
    /// </summary>
    private readonly Dictionary<Guid, GridSplitter> _oscillatorsSplitters = new();
    /// <summary>
    /// Insertion order of the panes. The dictionaries guarantee no order, so this list alone
    /// decides top-to-bottom placement when rows are rebuilt.
    /// </summary>
    private readonly List<Guid> _paneOrder = new();
    private readonly RowDefinition? _mainChartRow;
    private readonly RowDefinition? _oscillatorContainerRow;
    /// <summary>
    /// Used as a star weight, not as pixels. Every pane gets the same weight, so panes share the
    /// height equally until a splitter is dragged.
    /// </summary>
    private const double DefaultPaneHeight = 150;
    private const double MinPaneHeight = 60;
    private const double SplitterHeight = 5;
    public StockChartOscillatorPaneManager(Grid container, RowDefinition? mainChartRow = null, RowDefinition? oscillatorContainerRow = null)
    {
        _container = container;
        _mainChartRow = mainChartRow;
        _oscillatorContainerRow = oscillatorContainerRow;
    }
    public int Count => _oscillatorPanes.Count;
    public bool HasOscillators => _oscillatorPanes.Count > 0;
    public event Action<double>? CrosshairMoved;
    public event Action<double>? CrosshairYMoved;
    public event Action? CrosshairLeft;
    public event Action<double>? WheelScrolled;
    public event Action<Guid>? OscillatorClosed;
    public Guid AddOrUpdateOscillator(
        Guid instanceId,
        string name,
        double[] values,
        Color lineColor)
    {
        // An existing id only gets new values and colour; its name is not changed and no row is
        // added.
        if (_oscillatorPanes.ContainsKey(instanceId))
        {
            _oscillatorPanes[instanceId].UpdateValues(values, lineColor);
            return instanceId;
        }
        var pane = new OscillatorPane();
        pane.Initialize(name, values, lineColor);
        // The close handler captures instanceId so the pane removes itself through
        // RemoveOscillator, which also raises OscillatorClosed.
        pane.OnCloseRequested += (_, _) => RemoveOscillator(instanceId);
        pane.CrosshairMoved += OnPaneCrosshairMoved;
        pane.CrosshairYMoved += OnPaneCrosshairYMoved;
        pane.CrosshairLeft += OnPaneCrosshairLeft;
        pane.WheelScrolled += OnPaneWheelScrolled;
        AddPaneToLayout(instanceId, pane);
        return instanceId;
    }
    public Guid AddOrUpdateFullOscillator(
        Guid instanceId,
        string name,
        string parameterText,
        List<OscillatorSeries> series,
        List<OscillatorReferenceLine>? referenceLines = null,
        bool showZeroLine = true)
    {
        // For an existing pane only series values are pushed, by index, for as many series as this
        // call passes; the name, parameter text, reference lines and zero-line flag given here are
        // not applied.
        if (_oscillatorPanes.ContainsKey(instanceId))
        {
            for (int s = 0; s < series.Count; s++)
            {
                _oscillatorPanes[instanceId].UpdateSeriesValues(s, series[s].Values);
            }
            return instanceId;
        }
        var pane = new OscillatorPane();
        pane.InitializeFull(name, parameterText, series, referenceLines, showZeroLine);
        pane.OnCloseRequested += (_, _) => RemoveOscillator(instanceId);
        pane.CrosshairMoved += OnPaneCrosshairMoved;
        pane.CrosshairYMoved += OnPaneCrosshairYMoved;
        pane.CrosshairLeft += OnPaneCrosshairLeft;
        pane.WheelScrolled += OnPaneWheelScrolled;
        AddPaneToLayout(instanceId, pane);
        return instanceId;
    }
    private void AddPaneToLayout(Guid instanceId, OscillatorPane pane)
    {
        bool isFirst = _oscillatorPanes.Count == 0;
        // The new row index is the current row count, so the grid is assumed to hold only rows
        // created here. Example: with two panes the rows are pane, splitter, pane (0 to 2), so a
        // third pane gets a splitter at row 3 and its own row at 4.
        int rowIndex = _container.RowDefinitions.Count;
        if (!isFirst)
        {
            _container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var splitter = CreateSplitter();
            Grid.SetRow(splitter, rowIndex);
            _container.Children.Add(splitter);
            // The splitter is stored under the new pane's id, so removing that pane also removes
            // the splitter above it.
            _oscillatorsSplitters[instanceId] = splitter;
            rowIndex++;
        }
        _container.RowDefinitions.Add(new RowDefinition(new GridLength(DefaultPaneHeight, GridUnitType.Star))
        {
            MinHeight = MinPaneHeight
        });
        Grid.SetRow(pane, rowIndex);
        _container.Children.Add(pane);
        _oscillatorPanes[instanceId] = pane;
        _paneOrder.Add(instanceId);
        if (isFirst)
        {
            _container.IsVisible = true;
        }
    }
    private GridSplitter CreateSplitter()
    {
        return new GridSplitter
        {
            Height = SplitterHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.Parse("#2D2D2D")),
            ResizeDirection = GridResizeDirection.Rows,
            ZIndex = 100
        };
    }
    public void RemoveOscillator(Guid instanceId)
    {
        // Unknown ids are ignored, so a second close request for the same pane does nothing.
        if (!_oscillatorPanes.TryGetValue(instanceId, out var pane)) return;
        pane.CrosshairMoved -= OnPaneCrosshairMoved;
        pane.CrosshairYMoved -= OnPaneCrosshairYMoved;
        pane.CrosshairLeft -= OnPaneCrosshairLeft;
        pane.WheelScrolled -= OnPaneWheelScrolled;
        _container.Children.Remove(pane);
        _oscillatorPanes.Remove(instanceId);
        _paneOrder.Remove(instanceId);
        // The top pane has no splitter; removing it leaves the next pane's splitter in place until
        // RebuildLayout clears and recreates all rows.
        if (_oscillatorsSplitters.TryGetValue(instanceId, out var splitter))
        {
            _container.Children.Remove(splitter);
            _oscillatorsSplitters.Remove(instanceId);
        }
        // Removing children leaves gaps in the row definitions; the rebuild makes rows run from 0
        // again in _paneOrder order.
        RebuildLayout();
        // Subscribers are notified after the layout is rebuilt but before the grid is hidden.
        OscillatorClosed?.Invoke(instanceId);
        if (_oscillatorPanes.Count == 0)
        {
            _container.IsVisible = false;
        }
    }
    private void RebuildLayout()
    {
        // The list is captured before Children.Clear because the loop re-adds the same pane
        // controls.
        var orderedPanes = _paneOrder.Select(id => (id, _oscillatorPanes[id])).ToList();
        // Clears every child and row of the container, not only panes and splitters.
        _container.Children.Clear();
        _container.RowDefinitions.Clear();
        _oscillatorsSplitters.Clear();
        for (int i = 0; i < orderedPanes.Count; i++)
        {
            var (id, pane) = orderedPanes[i];
            int rowIndex = _container.RowDefinitions.Count;
            if (i > 0)
            {
                _container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var splitter = CreateSplitter();
                Grid.SetRow(splitter, rowIndex);
                _container.Children.Add(splitter);
                // Splitters are re-keyed to the pane now below them. Example: after A is removed
                // from A, B, C, pane B comes first with no splitter and the splitter above C is
                // keyed by C.
                _oscillatorsSplitters[id] = splitter;
                rowIndex++;
            }
            _container.RowDefinitions.Add(new RowDefinition(new GridLength(DefaultPaneHeight, GridUnitType.Star))
            {
                MinHeight = MinPaneHeight
            });
            Grid.SetRow(pane, rowIndex);
            _container.Children.Add(pane);
        }
    }
    public void ClearAll()
    {
        // Only the four relayed events are detached. The grid and all three collections are then
        // emptied, and the grid is hidden.
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.CrosshairMoved -= OnPaneCrosshairMoved;
            pane.CrosshairYMoved -= OnPaneCrosshairYMoved;
            pane.CrosshairLeft -= OnPaneCrosshairLeft;
            pane.WheelScrolled -= OnPaneWheelScrolled;
        }
        _container.Children.Clear();
        _container.RowDefinitions.Clear();
        _oscillatorPanes.Clear();
        _oscillatorsSplitters.Clear();
        _paneOrder.Clear();
        _container.IsVisible = false;
    }
    public void SynchronizeXAxis(int startIndex, int endIndex)
    {
        foreach (var kvp in _oscillatorPanes)
        {
            kvp.Value.SynchronizeXAxis(startIndex, endIndex);
        }
    }
    /// <summary>
    /// Unlike the pane-driven handler, this raises no CrosshairMoved event, so calling it from an
    /// owner's CrosshairMoved handler does not re-enter.
    /// </summary>
    public void ShowCrosshairAtX(double xPixel)
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.ShowCrosshairAt(xPixel);
        }
    }
    public void HideAllCrosshairs()
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.HideCrosshair();
        }
    }
    /// <summary>
    /// Echoes the position to every pane, including the one that raised it, then forwards it to the
    /// owner.
    /// </summary>
    private void OnPaneCrosshairMoved(double xPixel)
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.ShowCrosshairAt(xPixel);
        }
        CrosshairMoved?.Invoke(xPixel);
    }
    private void OnPaneCrosshairYMoved(double yValue)
    {
        CrosshairYMoved?.Invoke(yValue);
    }
    private void OnPaneCrosshairLeft()
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.HideCrosshair();
        }
        CrosshairLeft?.Invoke();
    }
    private void OnPaneWheelScrolled(double deltaY)
    {
        WheelScrolled?.Invoke(deltaY);
    }
    public bool HasOscillator(Guid instanceId) => _oscillatorPanes.ContainsKey(instanceId);
    public OscillatorPane? GetPane(Guid instanceId) => 
        _oscillatorPanes.TryGetValue(instanceId, out var pane) ? pane : null;
    /// <summary>
    /// Returns a read-only view over the live list, so it reflects later additions and removals.
    /// </summary>
    public IReadOnlyList<Guid> GetPaneIds() => _paneOrder.AsReadOnly();
}
