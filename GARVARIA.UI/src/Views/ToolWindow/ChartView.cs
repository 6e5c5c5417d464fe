using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart;
using Microsoft.Extensions.DependencyInjection;
using ScottPlot;
using ScottPlot.Avalonia;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The legacy ScottPlot chart host: the main AvaPlot with its bid/ask price labels, the oscillator
/// panes under it and the shared time axis at the bottom, driven by a ChartController. Its
/// DataContext is the chart's ChartTabViewModel (symbol, timeframe, tab id).
/// </summary>
public class ChartView : UserControl, IDisposable
{
    private readonly AvaPlot _avaPlot = new();
    private readonly Canvas _priceLabelCanvas = new() { IsHitTestVisible = false, ClipToBounds = true };
    private readonly Grid _oscillatorContainer = new() { IsVisible = false };
    private readonly GridSplitter _mainOscillatorSplitter = new()
    {
        Height = 6,
        IsVisible = false,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        ResizeDirection = GridResizeDirection.Rows
    };
    private readonly SharedAxisControl _sharedAxis = new();
    private readonly ChartSynchronizationManager _synchronizationManager = new();
    private readonly ChartSyncManager _chartSyncManager = new();
    private readonly CrosshairSyncManager _crosshairSyncManager = new();
    private readonly OscillatorPaneManager _oscillatorPaneManager;
    private readonly BidAskLineManager _bidAskLineManager;
    private readonly ChartController? _controller;
    private bool _loaded;

    public ChartView(ChartTabViewModel tab)
    {
        DataContext = tab;

        // Rows: chart toolbar, main chart, splitter, oscillator panes, shared time axis. The
        // oscillator and axis rows open when the first pane is added (OscillatorPaneManager).
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,0,0") };
        root.Children.Add(new ChartToolbar());
        var chartPanel = new Panel { Children = { _avaPlot, _priceLabelCanvas } };
        Grid.SetRow(chartPanel, 1);
        root.Children.Add(chartPanel);
        Grid.SetRow(_mainOscillatorSplitter, 2);
        root.Children.Add(_mainOscillatorSplitter);
        Grid.SetRow(_oscillatorContainer, 3);
        root.Children.Add(_oscillatorContainer);
        Grid.SetRow(_sharedAxis, 4);
        root.Children.Add(_sharedAxis);
        Content = root;

        ChartColorScheme.ApplyToPlot(_avaPlot.Plot);
        _sharedAxis.IsVisible = false;

        _synchronizationManager.RegisterChart("main", _avaPlot, tab.SymbolName);
        _chartSyncManager.SetMainChart(_avaPlot);
        _chartSyncManager.SetSharedAxis(_sharedAxis);
        _crosshairSyncManager.SetMainChart(_avaPlot);
        _crosshairSyncManager.SetSharedAxisControl(_sharedAxis);

        _oscillatorPaneManager = new OscillatorPaneManager(_oscillatorContainer, this, root.RowDefinitions[1],
            _synchronizationManager, root.RowDefinitions[3], _mainOscillatorSplitter, _chartSyncManager,
            _crosshairSyncManager, root.RowDefinitions[4]);
        _bidAskLineManager = new BidAskLineManager(_avaPlot, _priceLabelCanvas, price => price.ToString("F5"));

        var chartDataService = App.Services?.GetService<ChartDataService>();
        if (chartDataService != null)
        {
            _controller = new ChartController(ChartToolbarBridge.Instance);
            _controller.Initialize(_avaPlot, chartDataService, tab.TabId, this, _oscillatorPaneManager, _chartSyncManager);
            _crosshairSyncManager.SetChartController(_controller);
        }

        tab.OnBidAskUpdated += OnBidAskUpdated;
        // Oscillator panes and the time axis follow every change of the main chart's range
        // (zoom, scroll, new candles).
        _avaPlot.Plot.RenderManager.AxisLimitsChanged += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                // The controller replaces its candle list on loads and new bars, so the shared
                // axis is handed the current one each time.
                if (_controller?.GetChartData() is { } data)
                    _chartSyncManager.InitializeSync(_avaPlot, data);
                else
                    _chartSyncManager.SyncAllCharts();
                _chartSyncManager.ReapplyYAxisWidths();
                _bidAskLineManager.UpdateAnnotationPositions();
            });
        _avaPlot.PointerPressed += OnPlotPointerPressed;
        _avaPlot.PointerMoved += OnPlotPointerMoved;
        _avaPlot.PointerReleased += OnPlotPointerReleased;
        AttachedToVisualTree += (_, _) => LoadChart();
    }

    public ChartController? GetChartController() => _controller;

    /// <summary>
    /// With oscillator panes open the time labels move from under the main chart to the shared
    /// axis at the bottom of the window; without panes the main chart shows them itself.
    /// </summary>
    public void ToggleAxisVisibility(bool sharedAxisVisible)
    {
        _sharedAxis.IsVisible = sharedAxisVisible;
        lock (_avaPlot.Plot.Sync)
            _avaPlot.Plot.Axes.Bottom.IsVisible = !sharedAxisVisible;
        _avaPlot.Refresh();
        _chartSyncManager.ReapplyYAxisWidths();
    }

    /// <summary>The toolbar's crosshair tool switches the crosshair of all the chart's plots.</summary>
    public void SetCrosshairEnabled(bool enabled) => _crosshairSyncManager.SetEnabled(enabled);

    public void Dispose()
    {
        if (DataContext is ChartTabViewModel tab)
            tab.OnBidAskUpdated -= OnBidAskUpdated;
        _crosshairSyncManager.Clear();
        _chartSyncManager.Clear();
        _oscillatorPaneManager.ClearAll();
        _synchronizationManager.Dispose();
        _controller?.Dispose();
    }

    /// <summary>Loads the tab's symbol and timeframe the first time the view is shown.</summary>
    private void LoadChart()
    {
        if (_loaded || _controller == null || DataContext is not ChartTabViewModel tab || string.IsNullOrEmpty(tab.SymbolName))
            return;
        _loaded = true;
        ChartToolbarBridge.Instance.RegisterActiveChart(this);
        _ = _controller.LoadSymbolAndChartAsync(new LoadSymbolChartPayload
        {
            SymbolName = tab.SymbolName,
            SymbolId = tab.SymbolId,
            SymbolLabel = tab.SymbolName,
            Period = tab.Timeframe,
            RestoreTimeframeState = true
        });
    }

    private void OnBidAskUpdated(double bid, double ask) =>
        _bidAskLineManager.UpdatePrices(bid, ask, _controller?.IsInteractingWithDrawing() == true, false);

    private Coordinates ToCoordinates(PointerEventArgs e)
    {
        var point = e.GetPosition(_avaPlot);
        return _avaPlot.Plot.GetCoordinates(new Pixel((float)point.X, (float)point.Y),
            _avaPlot.Plot.Axes.Bottom, _avaPlot.Plot.Axes.Right);
    }

    private void OnPlotPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_controller == null || !e.GetCurrentPoint(_avaPlot).Properties.IsLeftButtonPressed)
            return;
        ChartToolbarBridge.Instance.RegisterActiveChart(this);
        if (_controller.HandlePointerPressed(ToCoordinates(e)))
            e.Handled = true;
    }

    private void OnPlotPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_controller != null && _controller.HandlePointerMoved(ToCoordinates(e)))
            e.Handled = true;
    }

    private void OnPlotPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_controller != null && _controller.HandlePointerReleased(ToCoordinates(e)))
            e.Handled = true;
    }
}
