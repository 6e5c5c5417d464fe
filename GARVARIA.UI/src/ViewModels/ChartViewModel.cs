/*
 * Turns chart toolbar and menu commands into events that a chart view subscribes to, and forwards
 * bid/ask prices and symbol-load requests the same way. The CommunityToolkit source generator
 * gives each [RelayCommand] method an ICommand property (for example ZoomInRequestedCommand) for
 * the view to bind to. Most commands only raise their event, so nothing happens until a handler is
 * attached. AppearanceRequested and KeepDrawing change state before raising their events, so
 * handlers already see the new theme or toggle value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

public partial class ChartViewModel : ObservableObject
{
	// Toolbox toggle ("Keep Drawing")
	[ObservableProperty]
	private bool _isKeepDrawingOn;

	public ChartViewModel(ChartDataService chartDataService)
	{
		ChartDataService = chartDataService;
	}

	/// <summary>
	/// Set once in the constructor and never replaced, so consumers can hold on to the instance.
	/// </summary>
	public ChartDataService ChartDataService { get; }

	public event System.Action? OnZoomInRequested;
	public event System.Action? OnZoomOutRequested;
	public event System.Action? OnZoomResetRequested;
	/// <summary>
	/// The two arguments are bid then ask, in the order UpdateBidAskPrices receives them.
	/// </summary>
	public event System.Action<double, double>? OnBidAskUpdated;
	public event System.Action? OnTrendLineRequested;
	public event System.Action? OnMouseRequested;
	public event System.Action? OnAppearanceRequested;
	public event System.Action? OnLoginRequested;
	public event System.Action? OnArrowedLineRequested;
	public event System.Action? OnHorizontalLineRequested;
	public event System.Action? OnVerticalLineRequested;
	public event System.Action? OnEditModeRequested;
	public event System.Action? OnFibonacciRetracementRequested;
	public event System.Action? OnFibonacciProjectionRequested;
	public event System.Action? OnFibonacciChannelRequested;
	public event System.Action? OnFreeHandModeRequested;
	public event System.Action? OnFibonacciFanRequested;
	public event System.Action? OnAddTextRequested;
	public event System.Action? OnAddLabelRequested;
	public event System.Action? OnPlusRequested;
	public event System.Action? OnRemoveReadingsRequested;
	public event System.Action? OnRayRequested;
	public event System.Action? OnKeepDrawingRequested;
	public event System.Action? OnClearDrawingsRequested;
	public event System.Action? OnDeselectToolbarItems;
	/// <summary>
	/// The arguments are name, symbol id, period and candle count, in the order LoadSymbolChart
	/// passes them.
	/// </summary>
	public event System.Action<string, BriveTra.Core.Models.ValueObject.SymbolId, int, int>? OnLoadSymbolChartRequested;

	/// <summary>
	/// The null-conditional invoke makes the command do nothing when no handler is subscribed; the
	/// same holds for every event-raising method below.
	/// </summary>
	[RelayCommand]
	public void ZoomInRequested() => OnZoomInRequested?.Invoke();

	[RelayCommand]
	public void ZoomOutRequested() => OnZoomOutRequested?.Invoke();

	[RelayCommand]
	public void ZoomResetRequested() => OnZoomResetRequested?.Invoke();


	[RelayCommand]
	public void AddLabelRequested() => OnAddLabelRequested?.Invoke();

	[RelayCommand]
	public void AddTextRequested() => OnAddTextRequested?.Invoke();

	[RelayCommand]
	public void FibonacciFanRequested() => OnFibonacciFanRequested?.Invoke();

	[RelayCommand]
	public void FreeHandModeRequested() => OnFreeHandModeRequested?.Invoke();

	[RelayCommand]
	public void FibonacciRetracementRequested() => OnFibonacciRetracementRequested?.Invoke();

	[RelayCommand]
	public void FibonacciProjectionRequested() => OnFibonacciProjectionRequested?.Invoke();

	[RelayCommand]
	public void FibonacciChannelRequested() => OnFibonacciChannelRequested?.Invoke();


	[RelayCommand]
	public void EditModeRequested() => OnEditModeRequested?.Invoke();

	[RelayCommand]
	public void VerticalLineRequested() => OnVerticalLineRequested?.Invoke();

	[RelayCommand]
	public void HorizontalLineRequested() => OnHorizontalLineRequested?.Invoke();

	[RelayCommand]
	public void ArrowedLineRequested() => OnArrowedLineRequested?.Invoke();

	[RelayCommand]
	public void TrendLineRequested() => OnTrendLineRequested?.Invoke();

	[RelayCommand]
	public void MouseRequested() => OnMouseRequested?.Invoke();

	[RelayCommand]
	public void AppearanceRequested()
	{
		// The theme is switched before the event is raised, so handlers of OnAppearanceRequested
		// read the already-toggled theme.
		ThemeService.Instance.ToggleTheme();
		OnAppearanceRequested?.Invoke();
	}

	[RelayCommand]
	public void LoginRequested() => OnLoginRequested?.Invoke();


	// ==== LEFT TOOL COMMANDS ====
	[RelayCommand]
	public void Plus() => OnPlusRequested?.Invoke();

	[RelayCommand]
	public void RemoveReadings() => OnRemoveReadingsRequested?.Invoke();

	[RelayCommand]
	public void Ray() => OnRayRequested?.Invoke();

	[RelayCommand]
	public void KeepDrawing()
	{
		// The generated setter raises PropertyChanged, so bound toggles update before
		// OnKeepDrawingRequested fires. For example, the first call turns false into true, and
		// handlers see true.
		IsKeepDrawingOn = !IsKeepDrawingOn;
		OnKeepDrawingRequested?.Invoke();
	}

	[RelayCommand]
	public void ClearDrawings() => OnClearDrawingsRequested?.Invoke();

	// Method to deselect all toolbox items
	public void DeselectToolbarItems() => OnDeselectToolbarItems?.Invoke();

	// Method to update bid/ask prices from chart control
	public void UpdateBidAskPrices(double bid, double ask)
	{
		// Prices are forwarded unchanged, with no range or ordering check between bid and ask.
		OnBidAskUpdated?.Invoke(bid, ask);
	}

	// Method to load chart data for a symbol
	public void LoadSymbolChart(string symbolName, BriveTra.Core.Models.ValueObject.SymbolId symbolId, int period = 1, int candleCount = 500)
	{
		// With no subscriber the request is dropped, not queued, so a caller that runs before the
		// chart control attaches must call again later.
		if (OnLoadSymbolChartRequested == null)
		{
			// Chart control might not be ready yet
			return;
		}
		
		// Any exception thrown by a handler is caught here, so failures never reach the caller.
		try
		{
			OnLoadSymbolChartRequested?.Invoke(symbolName, symbolId, period, candleCount);
		}
		catch (System.Exception ex)
		{
			// Debug.WriteLine is compiled only in DEBUG builds, so in release builds the error is
			// swallowed without any output.
			System.Diagnostics.Debug.WriteLine($"Error invoking OnLoadSymbolChartRequested: {ex.Message}");
			System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
		}
	}
}
