using Avalonia.Controls;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

/// <summary>
/// The History tool: HistoryViews.axaml over the trade panel's HistoryViewModel (the one the
/// program's container holds), activated when the view is shown.
/// </summary>
public partial class HistoryViews
{
    public HistoryViews()
    {
        InitializeComponent();
        var history = App.Services?.GetService<TradePanelViewModel>()?.HistoryViewModel;
        if (history != null)
            DataContext = history;
        AttachedToVisualTree += async (_, _) =>
        {
            if (DataContext is HistoryViewModel vm)
                await vm.ActivateAsync();
        };
        AttachExport();
    }

    /// <summary>The report buttons (HistoryViews.Export.cs: XLSX and HTML through HistoryReportExporter).</summary>
    partial void AttachExport();
}
