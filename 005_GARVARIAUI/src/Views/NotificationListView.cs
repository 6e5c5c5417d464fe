using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Views;

/// <summary>
/// A terminal tool that lists what the trading server holds for the signed-in account, one text row
/// per record, read when the tool is shown, on login and on Refresh.
/// </summary>
public abstract class NotificationListView<T> : UserControl
{
    private readonly ObservableCollection<T> _rows = new();
    private readonly TextBlock _status = new() { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    protected NotificationListView()
    {
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(8, 2), FontSize = 11 };
        refresh.Click += async (_, _) => await LoadAsync();

        var list = new ListBox
        {
            ItemsSource = _rows,
            ItemTemplate = new FuncDataTemplate<T>((row, _) => new TextBlock { Text = row == null ? string.Empty : Describe(row), FontSize = 11 })
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4), Children = { refresh, _status } };
        DockPanel.SetDock(bar, Avalonia.Controls.Dock.Top);
        Content = new DockPanel { Children = { bar, list } };

        AttachedToVisualTree += async (_, _) => await LoadAsync();
        AuthenticationService.Instance.OnLoginSucceeded += _ => Dispatcher.UIThread.Post(async () => await LoadAsync());
    }

    protected abstract Task<(bool Success, IEnumerable<T>? Rows, string? Message)> FetchAsync(BriveTraClient client);

    protected abstract string Describe(T row);

    private async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !AuthenticationService.Instance.IsAuthenticated)
        {
            _status.Text = "Not connected";
            return;
        }

        try
        {
            var (success, rows, message) = await FetchAsync(client);
            if (!success)
            {
                _status.Text = message ?? "Request failed";
                return;
            }

            _rows.Clear();
            foreach (var row in rows ?? Enumerable.Empty<T>())
                _rows.Add(row);
            _status.Text = $"{_rows.Count} item(s)";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
    }
}

/// <summary>
/// The terminal's Alerts tool: the account's price alerts.
/// </summary>
public class AlertsView : NotificationListView<Alert>
{
    protected override async Task<(bool, IEnumerable<Alert>?, string?)> FetchAsync(BriveTraClient client)
    {
        var response = await client.Notifications.GetAllAlertsAsync();
        return (response.Success, response.Data, response.Message);
    }

    protected override string Describe(Alert alert) =>
        $"#{alert.Id}  {alert.SymbolId}  {alert.Condition} {alert.Value}  {alert.Type}  {(alert.Enabled ? "enabled" : "disabled")}"
        + (alert.HitDateTime is { } hit ? $"  hit {hit:yyyy.MM.dd HH:mm:ss} at {alert.HitPrice}" : string.Empty);
}

/// <summary>
/// The terminal's Mailbox tool: the account's mails, newest first.
/// </summary>
public class MailboxView : NotificationListView<Mail>
{
    protected override async Task<(bool, IEnumerable<Mail>?, string?)> FetchAsync(BriveTraClient client)
    {
        var response = await client.Notifications.GetAllMailsAsync();
        return (response.Success, response.Data?.OrderByDescending(m => m.DateTime), response.Message);
    }

    protected override string Describe(Mail mail) =>
        $"{mail.DateTime:yyyy.MM.dd HH:mm}  {(mail.Unread ? "● " : string.Empty)}{mail.SenderName}  {mail.Subject}";
}
