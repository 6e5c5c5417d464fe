using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// DataContext of the main view: holds the view models of the panels the main view hosts, so each
/// panel can take its own one from the main view (Market Watch, details, terminal, toolbar).
/// </summary>
public class MainViewModel : ObservableObject
{
    public MainViewModel(
        ChartDataService chartDataService,
        SymbolsViewModel symbolsViewModel,
        DetailsViewModel detailsViewModel,
        TicksViewModel ticksViewModel,
        DataViewModel dataViewModel,
        StatusBarViewModel statusBarViewModel,
        JournalViewModel journalViewModel,
        ChartViewModel chartViewModel,
        ToolbarConfigurationViewModel toolbarViewModel,
        TradePanelViewModel tradePanelViewModel)
    {
        ChartDataService = chartDataService;
        SymbolsViewModel = symbolsViewModel;
        DetailsViewModel = detailsViewModel;
        TicksViewModel = ticksViewModel;
        DataViewModel = dataViewModel;
        StatusBarViewModel = statusBarViewModel;
        JournalViewModel = journalViewModel;
        ChartViewModel = chartViewModel;
        ToolbarViewModel = toolbarViewModel;
        TradePanelViewModel = tradePanelViewModel;
    }

    public ChartDataService ChartDataService { get; }
    public SymbolsViewModel SymbolsViewModel { get; }
    public DetailsViewModel DetailsViewModel { get; }
    public TicksViewModel TicksViewModel { get; }
    public DataViewModel DataViewModel { get; }
    public StatusBarViewModel StatusBarViewModel { get; }
    public JournalViewModel JournalViewModel { get; }
    public ChartViewModel ChartViewModel { get; }
    /// <summary>
    /// DataContext of the configurable toolbar strip under the main menu.
    /// </summary>
    public ToolbarConfigurationViewModel ToolbarViewModel { get; }
    public TradePanelViewModel TradePanelViewModel { get; }
}
