using System.Collections.Concurrent;
using Avalonia.Threading;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// Coalesces multiple rapid chart update requests into a single render,
/// eliminating stuttering during fast indicator changes.
/// </summary>
public class ChartRenderCoalescer
{
    /// <summary>
    /// All mutable state below is read and written only while holding _lock.
    /// </summary>
    private bool _updatePending;
    private CancellationTokenSource? _renderCts;
    private readonly object _lock = new();
    private DateTime _lastRender = DateTime.MinValue;
    private readonly Action _renderAction;
    /// <summary>
    /// At 1 ms almost every request renders immediately; scheduling only happens for requests that
    /// arrive within 1 ms of the previous render.
    /// </summary>
    private readonly TimeSpan _minRenderInterval = TimeSpan.FromMilliseconds(1);
    private int _coalescedRequests;

    public ChartRenderCoalescer(Action renderAction)
    {
        _renderAction = renderAction ?? throw new ArgumentNullException(nameof(renderAction));
    }

    /// <summary>
    /// Request an update; coalesced with other pending requests.
    /// Renders immediately if minRenderInterval has passed since last render.
    /// </summary>
    public void RequestUpdate()
    {
        lock (_lock)
        {
            // If already pending, coalesce
            if (_updatePending)
            {
                // While a render is scheduled, further requests only bump this counter, so one
                // render serves the whole burst.
                _coalescedRequests++;
                return;
            }

            // Check if should render immediately (for fast refresh rates)
            var timeSinceLastRender = DateTime.UtcNow - _lastRender;
            // The render action runs inside the lock, on whatever thread called RequestUpdate.
            if (timeSinceLastRender >= _minRenderInterval)
            {
                // Render immediately
                ExecuteRender();
                return;
            }

            // Otherwise, schedule render for when interval passes
            _updatePending = true;
            _coalescedRequests = 1;

            // Cancel any in-flight schedule and arm a new one in its place.
            _renderCts?.Cancel();
            _renderCts = new CancellationTokenSource();

            // Example: last render 0.4 ms ago gives a delay of 0.6 ms, so the scheduled render
            // lands exactly one interval after the last one.
            var scheduleDelay = _minRenderInterval - timeSinceLastRender;
            _ = ScheduleRenderAsync(scheduleDelay, _renderCts.Token);
        }
    }

    private async Task ScheduleRenderAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);

            // Cancellation can arrive between Delay finishing and this check, so the token is
            // checked again before and inside the UI callback.
            if (!ct.IsCancellationRequested)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_lock)
                    {
                        // Checked under the lock so that a ForceRender, which cancels and renders,
                        // is not followed by a second render from this stale schedule.
                        if (!ct.IsCancellationRequested)
                            ExecuteRender();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled, that's OK
        }
    }

    private void ExecuteRender()
    {
        var requests = _coalescedRequests;
        // Flags are reset before the render runs, so a request made from inside the render action
        // schedules a fresh render instead of being absorbed.
        _updatePending = false;
        _coalescedRequests = 0;
        _lastRender = DateTime.UtcNow;

        // Execute render synchronously
        _renderAction();
    }

    /// <summary>
    /// Force immediate render, bypassing coalescing.
    /// </summary>
    public void ForceRender()
    {
        lock (_lock)
        {
            // Cancelling stops any scheduled render; the cancelled source is replaced on the next
            // scheduling.
            _renderCts?.Cancel();
            _updatePending = false;
            ExecuteRender();
        }
    }

    public void Dispose()
    {
        _renderCts?.Cancel();
        _renderCts?.Dispose();
    }
}

/// <summary>
/// Batch renderer que agrupa updates de TODOS los charts activos
/// en una sola operación de render, minimizando overhead.
/// </summary>
public class BatchChartRenderer
{
    /// <summary>
    /// Each chart id maps to its own coalescer; registering an existing id keeps the first
    /// coalescer and discards the new action.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChartRenderCoalescer> _coalescers = new();
    private readonly object _batchLock = new();
    private readonly HashSet<string> _pendingCharts = new();
    private bool _batchPending;
    private CancellationTokenSource? _batchCts;
    private readonly TimeSpan _batchInterval = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Register a chart for batch rendering.
    /// </summary>
    public void RegisterChart(string chartId, Action renderAction)
    {
        // TryAdd creates the coalescer even when the id is already present; the duplicate is just
        // dropped.
        _coalescers.TryAdd(chartId, new ChartRenderCoalescer(renderAction));
    }

    /// <summary>
    /// Unregister a chart.
    /// </summary>
    public void UnregisterChart(string chartId)
    {
        if (_coalescers.TryRemove(chartId, out var coalescer))
        {
            coalescer.Dispose();
        }
    }

    /// <summary>
    /// Request update for a specific chart.
    /// </summary>
    public void RequestRender(string chartId)
    {
        // Requests for unknown or unregistered ids are silently ignored.
        if (_coalescers.TryGetValue(chartId, out var coalescer))
        {
            coalescer.RequestUpdate();
        }
    }

    /// <summary>
    /// Request batch update for ALL charts in one go (still coalesced).
    /// </summary>
    public void RequestBatchRender(IEnumerable<string> chartIds)
    {
        lock (_batchLock)
        {
            // The HashSet keeps each id once, so repeated requests within one batch render each
            // chart only once.
            foreach (var id in chartIds)
                _pendingCharts.Add(id);

            // Ids added while a batch is pending join that batch and need no new schedule.
            if (_batchPending)
                return;

            _batchPending = true;
            _batchCts?.Cancel();
            _batchCts = new CancellationTokenSource();
            _ = ExecuteBatchRenderAsync(_batchCts.Token);
        }
    }

    private async Task ExecuteBatchRenderAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(_batchInterval, ct);

            if (!ct.IsCancellationRequested)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    lock (_batchLock)
                    {
                        // Exits if ForceRenderAll cancelled this batch after the delay.
                        if (ct.IsCancellationRequested)
                            return;

                        // The set is copied and cleared before rendering, so requests made during
                        // the render start a new batch.
                        var chartsToRender = _pendingCharts.ToList();
                        _pendingCharts.Clear();
                        _batchPending = false;

                        // Render all pending charts in sequence on the UI thread
                        foreach (var chartId in chartsToRender)
                        {
                            if (_coalescers.TryGetValue(chartId, out var coalescer))
                                coalescer.ForceRender();
                        }
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Batch was cancelled, OK
        }
    }

    /// <summary>
    /// Force render all charts immediately.
    /// </summary>
    public void ForceRenderAll()
    {
        lock (_batchLock)
        {
            _batchCts?.Cancel();
            _batchPending = false;
            _pendingCharts.Clear();

            // Renders every registered chart, not only the pending ones.
            foreach (var (_, coalescer) in _coalescers)
            {
                coalescer.ForceRender();
            }
        }
    }

    public void Dispose()
    {
        _batchCts?.Cancel();
        _batchCts?.Dispose();

        foreach (var coalescer in _coalescers.Values)
            coalescer.Dispose();

        _coalescers.Clear();
    }
}
