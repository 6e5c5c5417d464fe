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
using Avalonia.VisualTree;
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
    private readonly ListBox _list;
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

        _list = list;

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

    /// <summary>Adds an item to the list's right-click menu that acts on the selected row.</summary>
    protected void AddRowAction(string header, Func<T, Task> act)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) =>
        {
            if (_list.SelectedItem is T row)
                await act(row);
        };
        (_list.ContextMenu ??= new ContextMenu()).Items.Add(item);
    }

    /// <summary>The status line (the view model's, e.g. its count, as it changes).</summary>
    protected void ShowStatus(string? text) => Dispatcher.UIThread.Post(() => _status.Text = text);

    /// <summary>The window the list's dialogs belong to: the main window, else the one holding the list.</summary>
    protected Window? OwnerWindow =>
        (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow
        ?? TopLevel.GetTopLevel(this) as Window;

    /// <summary>Asks with the program's confirm dialog (the main menu's Cancel / Confirm).</summary>
    protected async Task<bool> ConfirmAsync(string title, string message)
    {
        var menu = OwnerWindow?.GetVisualDescendants().OfType<GARVARIA.UI.Views.ToolsMenu.MainMenuView>().FirstOrDefault();
        return menu != null && await menu.ShowConfirmationDialog(title, message);
    }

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

    private AlertsView(AlertsViewModel model) : base(model.Alerts)
    {
        _model = model;
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AlertsViewModel.Status))
                ShowStatus(model.Status);
        };
        AddRowAction("Modify", ModifyAsync);
        AddRowAction("Delete", async alert =>
        {
            if (await ConfirmAsync("Delete Alert", $"Delete alert #{alert.Id} ({AlertsViewModel.SymbolName(alert)} {alert.Condition} {alert.Value})?"))
                await _model.DeleteAsync(alert);
        });
    }

    /// <summary>The alert dialog the chart opens for a new alert, filled in from this one.</summary>
    private async Task ModifyAsync(Alert alert)
    {
        var dialog = new CreateAlertDialog { Title = "Modify Alert" };
        dialog.DataContext = new CreateAlertDialogViewModel(dialog, alert, _model);
        if (OwnerWindow is { } owner)
            await dialog.ShowDialog(owner);
    }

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

    private MailboxView(MailboxViewModel model) : base(model.Mails)
    {
        _model = model;
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MailboxViewModel.Status))
                ShowStatus(model.Status);
        };
        AddRowAction("Delete", async mail =>
        {
            if (await ConfirmAsync("Delete Mail", $"Delete the mail \"{mail.Subject}\" from {mail.SenderName}?"))
                await _model.DeleteAsync(mail);
        });
    }

    protected override async Task<string?> LoadAsync()
    {
        await _model.LoadAsync();
        return _model.Status;
    }

    protected override async Task OpenAsync(Mail mail) => Detail.Text = await _model.ReadAsync(mail) ?? _model.Status;

    protected override string Describe(Mail mail) =>
        $"{mail.DateTime:yyyy.MM.dd HH:mm}  {(mail.Unread ? "● " : string.Empty)}{mail.SenderName}  {mail.Subject}";
}
