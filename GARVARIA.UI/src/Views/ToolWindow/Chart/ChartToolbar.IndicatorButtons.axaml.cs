/*
 * Routes the chart toolbar's button clicks to its listeners. Indicator buttons each pass one fixed
 * ChartToolbarAction value to SendChartTypeAction and raise no event of their own. Chart-type and
 * zoom buttons first raise their own event and then send the matching action, so both paths see
 * every such click. The chart type, timeframe, screenshot and settings buttons only raise an
 * event. UpdateKeepDrawingIndicator reads the shared ChartToolbarBridge singleton and clears the
 * active tool highlight when keep-drawing is off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Chart toolbar - manages chart types and indicators
/// </summary>
public partial class ChartToolbar : UserControl
{
	#region Event Handlers

	/// <summary>
	/// The clicked button is dropped and the toolbar itself is passed as sender with
	/// EventArgs.Empty, so subscribers cannot tell which control fired; the null-conditional Invoke
	/// does nothing when nobody has subscribed.
	/// </summary>
	private void ChartTypeButton_Click(object? sender, RoutedEventArgs e)
	{
		ChartTypeClicked?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Same pattern as the chart type button: no action value is sent, so any timeframe choice has
	/// to be made by a subscriber to TimeframeClicked.
	/// </summary>
	private void TimeframeButton_Click(object? sender, RoutedEventArgs e)
	{
		TimeframeClicked?.Invoke(this, EventArgs.Empty);
	}

	// Indicators - Trend (10 types)
	private void AddMovingAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMovingAverage);

	/// <summary>
	/// Every indicator handler ignores sender and event args and forwards exactly one enum value,
	/// so the enum value alone identifies the indicator to whatever handles SendChartTypeAction.
	/// </summary>
	private void AddBollingerBandsButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddBollingerBands);

	private void AddEnvelopesButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddEnvelopes);

	private void AddParabolicSARButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddParabolicSAR);
	
	private void AddIchimokuKinkoHyoButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddIchimokuKinkoHyo);
	
	private void AddAdaptiveMovingAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAdaptiveMovingAverage);

	private void AddDoubleExponentialMovingAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddDoubleExponentialMovingAverage);

	private void AddTripleExponentialMovingAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddTripleExponentialMovingAverage);

	private void AddFractalAdaptiveMovingAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddFractalAdaptiveMovingAverage);

	private void AddVariableIndexDynamicAverageButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddVariableIndexDynamicAverage);

	/// <summary>
	/// Handler names use short forms while some enum values are spelled out, for example
	/// AddRSIButton_Click sends AddRelativeStrengthIndex; search by the enum value when tracing an
	/// indicator.
	/// </summary>
	private void AddMACDButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMACD);

	private void AddRSIButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddRelativeStrengthIndex);

	private void AddCCIButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddCommodityChannelIndex);

	private void AddStochasticButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddStochasticOscillator);

	private void AddWilliamsPercentRangeButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddWilliamsPercentRange);

	private void AddDeMarkerButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddDeMarker);

	private void AddMomentumButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMomentum);

	private void AddOsMAButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMovingAverageOfOscillator);

	private void AddRVIButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddRelativeVigorIndex);

	private void AddTRIXButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddTripleExponentialAverage);

	private void AddForceIndexButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddForceIndex);

	private void AddBearsPowerButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddBearsPower);
	
	private void AddBullsPowerButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddBullsPower);
	
	private void AddChaikinOscillatorButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddChaikinOscillator);

	/// <summary>
	/// The three ADX handlers send three distinct values: AddADX here,
	/// AddAverageDirectionalMovementIndexWilder next, and AddAverageDirectionalMovementIndex for
	/// the Esignal button, so none of them can stand in for another.
	/// </summary>
	private void AddADXButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddADX);

	private void AddADXWilderButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAverageDirectionalMovementIndexWilder);

	private void AddADXMByEsignalButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAverageDirectionalMovementIndex);

	/// <summary>
	/// The volume-based handlers here follow the same one-value forwarding as the trend and
	/// oscillator handlers above.
	/// </summary>
	private void AddVolumesButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddVolumes);
	
	private void AddAccumulationDistributionButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAccumulationDistribution);
	
	private void AddMoneyFlowIndexButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMoneyFlowIndex);
	
	private void AddOnBalanceVolumeButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddOnBalanceVolume);

	private void AddStDevButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddStandardDeviation);

	private void AddATRButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAverageTrueRange);

	// Indicators - Bill Williams (6 types)
	private void AddAcceleratorOscillatorButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAcceleratorOscillator);

	private void AddAlligatorButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAlligator);

	private void AddAwesomeOscillatorButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddAwesomeOscillator);

	private void AddFractalsButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddFractals);

	private void AddGatorOscillatorButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddGatorOscillator);

	private void AddBWMFIButton_Click(object? sender, RoutedEventArgs e)
		=> SendChartTypeAction(ChartToolbarAction.AddMarketFacilitationIndex);
	
	// Chart type buttons
	private void CandleBtn_Click(object? sender, RoutedEventArgs e)
	{
		// The event is raised before the action is sent, so CandleChartClicked subscribers run
		// first; a listener on both the event and the action path handles the same click twice.
		CandleChartClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.CandlestickChart);
	}

	private void BarChartBtn_Click(object? sender, RoutedEventArgs e)
	{
		// Same order as the candle button: BarChartClicked, then the BarChart action.
		BarChartClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.BarChart);
	}

	private void LineChartBtn_Click(object? sender, RoutedEventArgs e)
	{
		LineChartClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.LineChart);
	}

	private void AreaChartBtn_Click(object? sender, RoutedEventArgs e)
	{
		// Area chart follows the same event-then-action order as the other chart type buttons.
		AreaChartClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.AreaChart);
	}

	private void HeikinAshiBtn_Click(object? sender, RoutedEventArgs e)
	{
		HeikinAshiChartClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.HeikinAshiChart);
	}

	// Zoom buttons
	private void ZoomInBtn_Click(object? sender, RoutedEventArgs e)
	{
		// Zoom buttons use the same event-then-action order, so ZoomInClicked subscribers run
		// before the ZoomIn action is sent.
		ZoomInClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.ZoomIn);
	}

	private void ZoomResetBtn_Click(object? sender, RoutedEventArgs e)
	{
		// ZoomReset is sent as its own action value rather than as a zoom in or zoom out.
		ZoomResetClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.ZoomReset);
	}

	private void ZoomOutBtn_Click(object? sender, RoutedEventArgs e)
	{
		ZoomOutClicked?.Invoke(this, EventArgs.Empty);
		SendChartTypeAction(ChartToolbarAction.ZoomOut);
	}

	// Screenshot
	private void ScreenshotBtn_Click(object? sender, RoutedEventArgs e)
	{
		// No ChartToolbarAction is sent for screenshots; only ScreenshotClicked subscribers react.
		ScreenshotClicked?.Invoke(this, EventArgs.Empty);
	}

	// Settings
	private void SettingsBtn_Click(object? sender, RoutedEventArgs e)
	{
		// Settings, like screenshot, goes out only through its event.
		SettingsClicked?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Update button highlight based on KeepDrawingEnabled.
	/// Clears the active tool button when KeepDrawingEnabled is off.
	/// </summary>
	private void UpdateKeepDrawingIndicator()
	{
		// Any exception from reading the bridge singleton or from SetActiveToolButton is caught
		// and discarded, so the highlight is left as it was and the caller continues.
		try
		{
			// When keep-drawing is on, nothing changes and the current tool button stays
			// highlighted; only the off state clears it by passing null.
			if (!ChartToolbarBridge.Instance.KeepDrawingEnabled)
				SetActiveToolButton(null);
		}
		catch (Exception) { }
	}

	#endregion
}
