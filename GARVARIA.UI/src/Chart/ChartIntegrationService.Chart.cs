namespace GARVARIA.UI.Chart;

public partial class ChartIntegrationService
{
    /// <summary>The chart this service drives.</summary>
    private readonly StockChart _chart;
}
