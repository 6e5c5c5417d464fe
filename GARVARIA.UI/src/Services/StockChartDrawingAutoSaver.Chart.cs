using GARVARIA.UI.Chart;

namespace GARVARIA.UI.Services;

internal sealed partial class StockChartDrawingAutoSaver
{
    /// <summary>The chart whose drawings are saved.</summary>
    private readonly StockChart _chart;
}
