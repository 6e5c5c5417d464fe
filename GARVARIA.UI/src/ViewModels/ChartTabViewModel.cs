/*
 * Holds one chart's symbol name, SymbolId and timeframe as observable properties, plus a fixed
 * TabId and its own IndicatorManagerViewModel. It also declares public Action events for zoom,
 * drawing-tool, bid/ask and symbol-load requests.
 */
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// One chart's identity (tab/window id, symbol and timeframe): the DataContext of the legacy
/// ChartView and the description of each chart window of the MDI area.
/// </summary>
public partial class ChartTabViewModel : ObservableObject
{
    [ObservableProperty]
    private string _symbolName = string.Empty;

    [ObservableProperty]
    private SymbolId _symbolId;

    [ObservableProperty]
    private int _timeframe = 1;

    /// <summary>
    /// Writes the backing fields instead of the generated properties, so construction raises no
    /// PropertyChanged and runs no change hooks.
    /// </summary>
    public ChartTabViewModel(string tabId, string symbolName, SymbolId symbolId, int timeframe)
    {
        TabId = tabId;
        _symbolName = symbolName;
        _symbolId = symbolId;
        _timeframe = timeframe;
    }

    public string TabId { get; }

    /// <summary>The indicators of this chart.</summary>
    public IndicatorManagerViewModel IndicatorManager { get; } = new();

    /// <summary>
    /// These are public delegate events, so this object keeps every attached handler referenced
    /// until that handler is removed.
    /// </summary>
    public event Action? OnZoomInRequested;
    public event Action? OnZoomOutRequested;
    public event Action? OnZoomResetRequested;
    public event Action<double, double>? OnBidAskUpdated;
    public event Action? OnTrendLineRequested;
    public event Action? OnMouseRequested;
    public event Action? OnArrowedLineRequested;
    public event Action? OnHorizontalLineRequested;
    public event Action? OnVerticalLineRequested;
    public event Action? OnEditModeRequested;
    public event Action? OnFibonacciRetracementRequested;
    public event Action? OnFibonacciProjectionRequested;
    public event Action? OnFibonacciChannelRequested;
    public event Action? OnFibonacciFanRequested;
    public event Action? OnFreeHandModeRequested;
    public event Action? OnAddTextRequested;
    public event Action? OnAddLabelRequested;
    public event Action? OnRayRequested;
    public event Action? OnClearDrawingsRequested;
    public event Action<string, SymbolId, int, int>? OnLoadSymbolChartRequested;
}
