using System;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Toolbar action with its optional payload (a timeframe, a LoadSymbolChartPayload, a candle, ...).
/// </summary>
public class ChartToolbarEventArgs : EventArgs
{
    public ChartToolbarEventArgs(ChartToolbarAction action, object? payload = null)
    {
        Action = action;
        Payload = payload;
    }

    public ChartToolbarAction Action { get; }
    public object? Payload { get; }
}

/// <summary>
/// The one mediator between the toolbars/menus and the charts. Every chart listens to
/// OnToolbarAction; the chart registered as active is the one that reacts to most actions.
/// </summary>
public sealed class ChartToolbarBridge : IChartToolbarBridge
{
    public static ChartToolbarBridge Instance { get; } = new();

    private readonly object _sync = new();
    private WeakReference<object>? _activeChart;

    private ChartToolbarBridge() { }

    public event EventHandler<ChartToolbarEventArgs>? OnToolbarAction;
    public event EventHandler<ChartStateEventArgs>? OnChartStateChanged;

    public DrawingMode CurrentDrawingMode { get; private set; } = DrawingMode.None;
    public bool KeepDrawingEnabled { get; private set; }

    public double LastBid { get; private set; }
    public double LastAsk { get; private set; }

    public void SendToolbarAction(ChartToolbarAction action, object? payload = null)
    {
        if (action == ChartToolbarAction.KeepDrawing)
            KeepDrawingEnabled = !KeepDrawingEnabled;
        else if (action == ChartToolbarAction.Mouse)
            CurrentDrawingMode = DrawingMode.None;

        OnToolbarAction?.Invoke(this, new ChartToolbarEventArgs(action, payload));
    }

    public void NotifyChartState(ChartState state, object? data = null)
    {
        if (state == ChartState.DrawingCompleted && !KeepDrawingEnabled)
            CurrentDrawingMode = DrawingMode.None;
        else if (state == ChartState.ModeChanged && data is DrawingMode mode)
            CurrentDrawingMode = mode;

        OnChartStateChanged?.Invoke(this, new ChartStateEventArgs(state, data));
    }

    public void SetDrawingMode(DrawingMode mode)
    {
        if (CurrentDrawingMode == mode)
            return;
        CurrentDrawingMode = mode;
        OnChartStateChanged?.Invoke(this, new ChartStateEventArgs(ChartState.ModeChanged, mode));
    }

    public void RegisterActiveChart(object chartView)
    {
        lock (_sync)
            _activeChart = new WeakReference<object>(chartView);
    }

    public bool IsActiveChart(object chartView)
    {
        lock (_sync)
        {
            // With no chart registered yet, the only chart there is counts as active.
            if (_activeChart == null || !_activeChart.TryGetTarget(out var active))
                return true;
            return ReferenceEquals(active, chartView);
        }
    }

    public int GetSubscriberCount() => OnToolbarAction?.GetInvocationList().Length ?? 0;

    public void UpdateBidAskPrices(double bid, double ask)
    {
        LastBid = bid;
        LastAsk = ask;
    }
}
