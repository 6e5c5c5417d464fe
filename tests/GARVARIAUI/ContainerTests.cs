using Avalonia.Headless.XUnit;
using GARVARIA.Application.Journal;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Journal;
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
        typeof(ChartDataService), typeof(PlatformRefreshService), typeof(ToolbarConfigurationService),
        typeof(IndicatorService), typeof(IIndicatorRenderer), typeof(BackgroundIndicatorService),
        typeof(IndicatorCacheService), typeof(DailyPriceTrackerService), typeof(WorkspacePersistenceService),
        typeof(DockStatePersistenceService), typeof(UISettingsPersistenceService), typeof(DrawingPersistenceService),
        typeof(IndicatorPersistenceService), typeof(SymbolCacheService),
        typeof(TradePanelViewModel), typeof(ToolbarConfigurationViewModel), typeof(ChartViewModel),
        typeof(SymbolsViewModel), typeof(DetailsViewModel), typeof(TicksViewModel), typeof(DataViewModel),
        typeof(StatusBarViewModel), typeof(JournalViewModel), typeof(MainView)
    };

    [AvaloniaFact]
    public void Container_resolves_every_type_its_callers_ask_for()
    {
        // The program's start gives the journal its log before any view model reads it.
        Journal.Log ??= new InMemoryJournalLog();
        var services = App.ConfigureServices();

        foreach (var type in Requested)
            Assert.True(services.GetService(type) != null, type.FullName + " is not resolved");

        // Shared state: the toolbar, the chart and the trade panel see one instance each.
        Assert.Same(services.GetService<TradePanelViewModel>(), services.GetService<TradePanelViewModel>());
        Assert.Same(services.GetService<ChartViewModel>(), services.GetService<ChartViewModel>());
        Assert.Same(services.GetService<ChartDataService>(), services.GetService<ChartDataService>());
        // This container's Market Watch would otherwise follow every later login with a symbol
        // cache that nothing loads, and send its quotes to the charts with 2 digits.
        services.GetRequiredService<SymbolsViewModel>().Dispose();
    }
}
