using Avalonia.Controls;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;

namespace GARVARIA.UI.Services;

public sealed partial class MdiChartService
{
    /// <summary>
    /// A chart window shows a StockChartView of its symbol and timeframe; a timeframe switch on the
    /// chart is carried to the window's title and saved state.
    /// </summary>
    static partial void CreateChartView(MdiWindow window, ref Control? content)
    {
        var view = new StockChartView(window.ChartId, window.SymbolName, window.SymbolId, window.Timeframe);
        view.ViewModel.OnTimeframeChanged += period => window.Timeframe = period;
        content = view;
    }
}
