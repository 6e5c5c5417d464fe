/*
 * Lets the user save the current history section as an XLSX workbook or an HTML page. The two
 * buttons wired in AttachExport call ExportAsync. ExportAsync maps the view model's history type
 * to a report section and asks for a target file with the platform save picker. It then writes the
 * exporter's output there and reports the outcome with a toast.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>
/// The history report: the section on screen written by HistoryReportExporter as an XLSX
/// workbook or an HTML page, saved where the user chooses.
/// </summary>
public partial class HistoryViews
{
    partial void AttachExport()
    {
        ExportXlsxButton.Click += async (_, _) => await ExportAsync(html: false);
        ExportHtmlButton.Click += async (_, _) => await ExportAsync(html: true);
    }

    /// <summary>
    /// Orders and DealsOrders share one section, and any other history type falls back to the Deals
    /// section.
    /// </summary>
    private static HistoryReportSection SectionFor(HistoryType type) => type switch
    {
        HistoryType.Positions => HistoryReportSection.Positions,
        HistoryType.Orders or HistoryType.DealsOrders => HistoryReportSection.Orders,
        HistoryType.SLTP => HistoryReportSection.SLTP,
        HistoryType.Transactions => HistoryReportSection.Transactions,
        _ => HistoryReportSection.Deals
    };

    private async Task ExportAsync(bool html)
    {
        // Without a history view model as DataContext, or a top level with a storage provider,
        // there is nothing to read or nowhere to save, so the click does nothing.
        if (DataContext is not HistoryViewModel vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;
        try
        {
            var section = SectionFor(vm.CurrentHistoryType);
            var name = HistoryReportExporter.SuggestFileName(section) + (html ? ".html" : ".xlsx");
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = html ? "Save report (HTML)" : "Save report (XLSX)",
                SuggestedFileName = name,
                FileTypeChoices = new[] { html ? new FilePickerFileType("HTML") { Patterns = new[] { "*.html" } } : new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            // A null file means the picker was cancelled, so nothing is written and no toast is
            // shown.
            if (file == null)
                return;

            await using var stream = await file.OpenWriteAsync();
            if (html)
            {
                // The writer is disposed at the end of this block, before the stream, so its
                // buffered text is flushed into the file.
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(await HistoryReportExporter.BuildHtmlAsync(section, vm));
            }
            else
            {
                var bytes = await HistoryReportExporter.BuildXlsxAsync(section, vm);
                await stream.WriteAsync(bytes);
            }
            ToastService.Instance.ShowSuccess(file.Name, "Report saved");
        }
        catch (Exception ex)
        {
            // Any failure in picking, building or writing ends up here, so the click handler
            // doesn't throw and the user sees the message.
            ToastService.Instance.ShowError(ex.Message, "Report not saved");
        }
    }
}
