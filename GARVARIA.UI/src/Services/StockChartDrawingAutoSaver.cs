using GARVARIA.UI.Chart;
using GARVARIA.UI.Chart.Drawing;

namespace GARVARIA.UI.Services;

/// <summary>
/// Subscribes to <see cref="DrawingManager.DrawingCompleted"/> and
/// <see cref="DrawingManager.DrawingSelected"/> and triggers an async save
/// with a 500 ms debounce.
/// </summary>
internal sealed partial class StockChartDrawingAutoSaver
{
    /// <summary>
    /// The chart id is captured once; saves always go to this id even if the chart is later shown
    /// elsewhere.
    /// </summary>
    private readonly string     _chartId;
    private System.Threading.CancellationTokenSource? _debounce;

    public StockChartDrawingAutoSaver(string chartId, StockChart chart)
    {
        _chartId = chartId;
        _chart   = chart;

        chart.DrawingManager.DrawingCompleted += OnChanged;
        // Selection changes don't require a save.
        chart.DrawingManager.DrawingSelected  += _ => { };
    }

    /// <summary>Schedule a debounced save.</summary>
    public void RequestSave()
    {
        OnChanged();
    }

    // =========================================================================
    // Private
    // =========================================================================

    private void OnChanged()
    {
        // Cancelling the previous token restarts the 500 ms wait, so a burst of changes produces
        // one save after the last one.
        _debounce?.Cancel();
        _debounce?.Dispose();

        var cts = new System.Threading.CancellationTokenSource();
        _debounce = cts;

        // The save runs on a pool thread; exceptions other than cancellation from SaveAsync are
        // not observed by anyone.
        _ = Task.Run(async () =>
        {
            try
            {
                // Only the delay observes the token; once SaveAsync has started, a newer change
                // does not stop it, so two saves can overlap.
                await Task.Delay(500, cts.Token);
                await StockChartDrawingPersistenceService.SaveAsync(_chartId, _chart);
            }
            catch (TaskCanceledException) { /* superseded by a newer change */ }
        });
    }
}
