using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.Notifications.Mails;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views;

/// <summary>
/// A terminal tool that lists what the trading server holds for the signed-in account, one text row
/// per record, read when the tool is shown, on login and on Refresh; the rows are its view model's,
/// which also takes in what the server pushes.
/// </summary>
public abstract class NotificationListView<T> : UserControl
{
    private readonly ObservableCollection<T> _rows;
    private readonly TextBlock _status = new() { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };

    protected NotificationListView(ObservableCollection<T> rows)
    {
        _rows = rows;
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(8, 2), FontSize = 11 };
        refresh.Click += async (_, _) => await RefreshAsync();

        var list = new ListBox
        {
            ItemsSource = _rows,
            ItemTemplate = new FuncDataTemplate<T>((row, _) => new TextBlock { Text = row == null ? string.Empty : Describe(row), FontSize = 11 })
        };

        list.DoubleTapped += async (_, _) =>
        {
            if (list.SelectedItem is T row)
                await OpenAsync(row);
        };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4), Children = { refresh, _status } };
        DockPanel.SetDock(bar, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(Detail, Avalonia.Controls.Dock.Bottom);
        Content = new DockPanel { Children = { bar, Detail, list } };

        AttachedToVisualTree += async (_, _) => await RefreshAsync();
        AuthenticationService.Instance.OnLoginSucceeded += _ => Dispatcher.UIThread.Post(async () => await RefreshAsync());
    }

    /// <summary>Reads the rows from the server; returns the view model's status line.</summary>
    protected abstract Task<string?> LoadAsync();

    protected abstract string Describe(T row);

    /// <summary>Under the list: what a double-clicked row opens (a mail's text).</summary>
    protected TextBlock Detail { get; } = new() { FontSize = 11, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

    /// <summary>A double-clicked row; rows that open nothing leave it.</summary>
    protected virtual Task OpenAsync(T row) => Task.CompletedTask;

    private async Task RefreshAsync()
    {
        if (BriveTraClientService.Instance.Client == null || !AuthenticationService.Instance.IsAuthenticated)
        {
            _status.Text = "Not connected";
            return;
        }

        try
        {
            _status.Text = await LoadAsync();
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
    private readonly AlertsViewModel _model;

    public AlertsView() : this(App.Services!.GetRequiredService<AlertsViewModel>()) { }

    private AlertsView(AlertsViewModel model) : base(model.Alerts) => _model = model;

    protected override async Task<string?> LoadAsync()
    {
        await _model.LoadAsync();
        return _model.Status;
    }

    protected override string Describe(Alert alert) =>
        $"#{alert.Id}  {AlertsViewModel.SymbolName(alert)}  {alert.Condition} {alert.Value}  {alert.Type}  {(alert.Enabled ? "enabled" : "disabled")}"
        + (alert.HitDateTime is { } hit ? $"  hit {hit:yyyy.MM.dd HH:mm:ss} at {alert.HitPrice}" : string.Empty);
}

/// <summary>
/// The terminal's Mailbox tool: the account's mails, newest first.
/// </summary>
public class MailboxView : NotificationListView<Mail>
{
    private readonly MailboxViewModel _model;

    public MailboxView() : this(App.Services!.GetRequiredService<MailboxViewModel>()) { }

    private MailboxView(MailboxViewModel model) : base(model.Mails) => _model = model;

    protected override async Task<string?> LoadAsync()
    {
        await _model.LoadAsync();
        return _model.Status;
    }

    protected override async Task OpenAsync(Mail mail) => Detail.Text = await _model.ReadAsync(mail) ?? _model.Status;

    protected override string Describe(Mail mail) =>
        $"{mail.DateTime:yyyy.MM.dd HH:mm}  {(mail.Unread ? "● " : string.Empty)}{mail.SenderName}  {mail.Subject}";
}
