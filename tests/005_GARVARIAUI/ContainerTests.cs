using Avalonia.Headless.XUnit;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class ContainerTests
{
    /// <summary>
    /// Every type the program's code asks App.Services for (and MainView's constructor takes).
    /// </summary>
    public static readonly Type[] Requested =
    {
        typeof(ChartDataService), typeof(PlatformRefreshService), typeof(TradePanelViewModel),
        typeof(ToolbarConfigurationService), typeof(ToolbarConfigurationViewModel), typeof(ChartViewModel),
        typeof(IndicatorService), typeof(IIndicatorRenderer), typeof(BackgroundIndicatorService),
        typeof(IndicatorCacheService), typeof(DailyPriceTrackerService), typeof(WorkspacePersistenceService),
        typeof(DockStatePersistenceService), typeof(UISettingsPersistenceService), typeof(DrawingPersistenceService),
        typeof(IndicatorPersistenceService), typeof(SymbolsViewModel), typeof(SymbolCacheService),
        typeof(DetailsViewModel), typeof(TicksViewModel), typeof(DataViewModel), typeof(StatusBarViewModel),
        typeof(JournalViewModel), typeof(MainView)
    };

    [AvaloniaFact]
    public void Container_resolves_every_type_its_callers_ask_for()
    {
        var services = App.ConfigureServices();

        foreach (var type in Requested)
            Assert.True(services.GetService(type) != null, type.FullName + " is not resolved");

        // The shell's view models are shared: the toolbar and the chart see one state.
        Assert.Same(services.GetService<TradePanelViewModel>(), services.GetService<TradePanelViewModel>());
        Assert.Same(services.GetService<ChartViewModel>(), services.GetService<ChartViewModel>());
    }
}
