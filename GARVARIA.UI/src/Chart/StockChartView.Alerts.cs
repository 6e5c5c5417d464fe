/*
 * Keeps the chart's alert lines in step with the account's enabled alerts for the shown symbol.
 * RefreshAlertLines reads every alert from the server, filters them into _alerts, and then on the
 * UI thread makes the drawings match: it removes lines whose alert is gone, adds lines for new
 * alerts and resets every line's price to the server value. OnAlertsListChanged starts a refresh
 * whenever a change in the shared alerts list concerns this symbol. OnAlertLineDragCompleted sends
 * the dropped price as an update and refreshes afterwards, so the line settles wherever the
 * server's value now is.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Chart.Drawing;

namespace GARVARIA.UI.Chart;

/// <summary>
/// The account's enabled price alerts of this symbol as alert lines; dragging one moves the alert
/// on the server.
/// </summary>
public partial class StockChartView
{
    /// <summary>
    /// The last filtered list from the server; the drag handler looks alerts up here, so a line
    /// dragged before any refresh has finished finds nothing and is ignored.
    /// </summary>
    private List<Alert> _alerts = new();

    private async void RefreshAlertLines()
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            // A view that is already disposed neither calls the server nor touches the chart.
            if (client == null || _disposed)
                return;
            var response = await client.Notifications.GetAllAlertsAsync();
            if (response?.Success != true || response.Data == null)
                return;
            var symbolId = ViewModel.SymbolId;
            // Alerts with no SymbolId, or that are disabled, are left out, so turning an alert off
            // removes its line on the next refresh.
            _alerts = response.Data.Where(a => a.Enabled && a.SymbolId is { } id && id == symbolId).ToList();
            // Drawings may only be changed on the UI thread; the server call above may have
            // resumed elsewhere.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var manager = StockChart.DrawingManager;
                // This snapshot is taken before any removal or addition; lines with an AlertId of
                // 0 or below are never removed here.
                var onChart = manager.Drawings.OfType<AlertLine>().Where(l => l.AlertId > 0).ToList();
                foreach (var line in onChart.Where(l => _alerts.All(a => a.Id != l.AlertId)))
                    manager.Remove(line);
                foreach (var alert in _alerts.Where(a => onChart.All(l => l.AlertId != a.Id)))
                    StockChart.AddAlertLine(alert.Value, Colors.Orange, alert.Id);
                // This pass also covers lines added just above, and it puts a dragged line back to
                // the server's price if its update did not take effect; lines with no matching
                // alert keep their price.
                foreach (var line in manager.Drawings.OfType<AlertLine>())
                    if (_alerts.FirstOrDefault(a => a.Id == line.AlertId) is { } a)
                        line.Price = a.Value;
                StockChart.InvalidateVisual();
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] Reading alerts failed: {ex.Message}");
        }
    }

    /// <summary>
    /// An alert of this symbol added, changed or deleted in the program's Alerts list (which pushed
    /// alerts and the program's own creates and deletes reach) is drawn again or taken off.
    /// </summary>
    private void OnAlertsListChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Both lists are checked, so a delete (only OldItems) or a replace counts as well.
        var touched = (e.NewItems?.OfType<Alert>() ?? Enumerable.Empty<Alert>()).Concat(e.OldItems?.OfType<Alert>() ?? Enumerable.Empty<Alert>());
        // A Reset carries no items, so it always triggers a refresh.
        if (e.Action == NotifyCollectionChangedAction.Reset || touched.Any(a => a.SymbolId == ViewModel.SymbolId))
            RefreshAlertLines();
    }

    private async void OnAlertLineDragCompleted(ulong alertId, double newPrice)
    {
        try
        {
            var alert = _alerts.FirstOrDefault(a => a.Id == alertId);
            var client = BriveTraClientService.Instance.Client;
            // These early returns also skip the refresh at the end, so a line dragged to zero or
            // below stays where it was dropped.
            if (alert == null || client == null || newPrice <= 0)
                return;
            // Every field except Value is copied from the cached alert; the price is rounded to
            // the symbol's digits, e.g. 1.234567 with 5 digits becomes 1.23457. The response is
            // not checked, and the refresh below shows the result.
            await client.Notifications.UpdateAlertsAsync(new UpdateAlertRequest
            {
                Id = alert.Id, AccountId = alert.AccountId, SymbolId = alert.SymbolId,
                Condition = alert.Condition, Type = alert.Type, Value = Math.Round(newPrice, ViewModel.SymbolDigits), Enabled = alert.Enabled
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[StockChartView] Moving alert {alertId} failed: {ex.Message}");
        }
        // Runs after a success and after a caught failure alike.
        RefreshAlertLines();
    }
}
