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

    public ChartTabViewModel(string tabId, string symbolName, SymbolId symbolId, int timeframe)
    {
        TabId = tabId;
        _symbolName = symbolName;
        _symbolId = symbolId;
        _timeframe = timeframe;
    }

    public string TabId { get; }
}
