namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Period codes of the chart's timeframes, as TimeframeManagerWindow.AllTimeframes numbers them.
/// </summary>
public static class ChartConstants
{
    public const int TIMEFRAME_M1 = 1;
    public const int TIMEFRAME_D1 = 7;
    public const int TIMEFRAME_W1 = 8;
    public const int TIMEFRAME_MN1 = 9;
}
