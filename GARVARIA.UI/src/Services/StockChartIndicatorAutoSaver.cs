/*
 * Debounces saves of one chart's indicator state. The constructor subscribes RequestSave to the
 * chart's indicator changes and, when the view has an oscillator pane manager, to its pane-drawing
 * changes. Each request cancels the pending delay and starts a new one, so only the last request
 * of a burst reaches StockChartIndicatorPersistence.SaveAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GARVARIA.Application.Services;
using GARVARIA.UI.Chart;

namespace GARVARIA.UI.Services;

/// <summary>
/// Saves a chart's indicator snapshot (and its oscillator-pane drawings) 500 ms after the last
/// indicator or pane-drawing change.
/// </summary>
internal sealed class StockChartIndicatorAutoSaver
{
    private readonly string _chartId;
    private readonly StockChartView _view;
    private readonly IndicatorPersistenceService _persistence;
    private CancellationTokenSource? _debounce;

    public StockChartIndicatorAutoSaver(string chartId, StockChartView view, IndicatorPersistenceService persistence)
    {
        _chartId = chartId;
        _view = view;
        _persistence = persistence;
        view.StockChart.IndicatorChanged += RequestSave;
        if (view.OscillatorPaneManager != null)
            view.OscillatorPaneManager.AnyPaneDrawingsChanged += RequestSave;
    }

    public void RequestSave()
    {
        // Cancelling the previous token makes its pending Task.Delay throw TaskCanceledException,
        // which the catch below swallows, so that earlier request never saves.
        _debounce?.Cancel();
        var cts = new CancellationTokenSource();
        _debounce = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, cts.Token);
                await StockChartIndicatorPersistence.SaveAsync(_chartId, _view);
            }
            catch (TaskCanceledException) { }
        });
    }
}
