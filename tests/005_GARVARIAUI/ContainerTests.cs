using Avalonia.Headless.XUnit;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Indicators;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.GARVARIAUI;

[Collection("GARVARIAUI")]
public class ContainerTests
{
    /// <summary>
    /// Every type the program's code asks App.Services for.
    /// </summary>
    public static readonly Type[] Requested =
    {
        typeof(ChartDataService), typeof(PlatformRefreshService), typeof(ToolbarConfigurationService),
        typeof(IndicatorService), typeof(IIndicatorRenderer), typeof(BackgroundIndicatorService),
        typeof(IndicatorCacheService), typeof(DailyPriceTrackerService), typeof(WorkspacePersistenceService),
        typeof(DockStatePersistenceService), typeof(UISettingsPersistenceService), typeof(DrawingPersistenceService),
        typeof(IndicatorPersistenceService), typeof(SymbolCacheService)
    };

    [AvaloniaFact]
    public void Container_resolves_every_type_its_callers_ask_for()
    {
        var services = App.ConfigureServices();

        foreach (var type in Requested)
            Assert.True(services.GetService(type) != null, type.FullName + " is not resolved");

        // Shared state: the chart data and indicator services are one instance for all callers.
        Assert.Same(services.GetService<ChartDataService>(), services.GetService<ChartDataService>());
        Assert.Same(services.GetService<IndicatorService>(), services.GetService<IndicatorService>());
    }
}
