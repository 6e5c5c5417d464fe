using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using GARVARIA.Application.Services;
using GARVARIA.Domain.DTOs;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI;

/// <summary>
/// The App's part that needs the shell: MainView, the view models its views share, the trading
/// panel's first load and the workspace save.
/// </summary>
public partial class App
{
    static partial void AddShellServices(IServiceCollection services)
    {
        services.AddSingleton<ChartViewModel>();
        services.AddSingleton<ToolbarConfigurationViewModel>();
        services.AddSingleton<SymbolsViewModel>();
        services.AddSingleton<TradePanelViewModel>();
        services.AddSingleton<DetailsViewModel>();
        services.AddSingleton<TicksViewModel>();
        services.AddSingleton<DataViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<JournalViewModel>();

        // A new MainView for each main window, on the shared view models above
        services.AddTransient<MainView>();
    }

    /// <summary>
    /// The trading panel's data is loaded before the main window is shown, so it opens filled.
    /// </summary>
    static partial void PrepareMainView(ref Task? loading, ref Control? mainView)
    {
        loading = Services!.GetRequiredService<TradePanelViewModel>().LoadInitialDataAsync();
        mainView = Services!.GetRequiredService<MainView>();
    }

    static partial void SaveShellWorkspace(Control? mainView, ref Task? saving)
    {
        if (mainView is MainView view)
            saving = SaveShellWorkspaceAsync(view);
    }

    /// <summary>
    /// Saves the dock layout (MainView.SaveUserLayout), the charts' tabs and windows as
    /// WorkspaceTemplateCollector collects them, and the toolbar configuration.
    /// </summary>
    private static async Task SaveShellWorkspaceAsync(MainView view)
    {
        view.SaveUserLayout();

        var tabs = ChartTabService.Instance.GetAllTabs()
            .Select((t, index) => new ChartTabStateDto
            {
                TabId = t.TabId,
                SymbolName = t.SymbolName,
                SymbolId = t.SymbolId,
                Timeframe = t.Timeframe,
                DisplayOrder = index,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            })
            .ToList();
        var workspace = new WorkspaceStateDto
        {
            Tabs = tabs,
            ActiveTabId = ChartTabService.Instance.GetActiveChartTab()?.TabId,
            MdiWindows = MdiChartService.Instance.CollectWindowStates(),
            ActiveMdiWindowId = MdiChartService.Instance.GetActiveMdiWindowId(),
            DetachedWindows = MdiChartService.Instance.CollectDetachedWindowStates()
        };
        await Services!.GetRequiredService<WorkspacePersistenceService>().SaveWorkspaceAsync(workspace);

        await Services!.GetRequiredService<ToolbarConfigurationViewModel>().SaveConfigurationAsync();
    }
}
