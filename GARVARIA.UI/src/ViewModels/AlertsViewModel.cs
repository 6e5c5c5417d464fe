/*
 * Holds the account's alerts in Alerts, kept in step with the server. LoadAsync replaces the
 * contents, CreateAsync and UpdateAsync upsert the alert the server returns, DeleteAsync removes
 * the row by id, and alerts pushed through ManagerEventBus are upserted as well. Every change to
 * the collection goes through UiThread.RunAsync. Each server call returns early when no client is
 * connected, and on failure puts the server's message, or a fallback, into Status. A pushed alert
 * that is disabled and carries a hit time is announced once with a journal line, the alert sound
 * and a warning toast.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The Alerts pane: the account's price and account alerts, create, edit (condition, value,
/// enabled) and delete; an alert the server reports as hit is announced with the alert sound and
/// a toast.
/// </summary>
public partial class AlertsViewModel : ObservableObject
{
    [ObservableProperty] private string? _status;

    /// <summary>
    /// Keys of hits already announced are the alert id paired with its hit time. A repeated push of
    /// the same hit stays silent, while a later hit of the same alert, with a new time, is
    /// announced again.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<(ulong, DateTime)> _announced = new();

    public AlertsViewModel()
    {
        ManagerEventBus.Instance.AlertReceived += OnAlertReceived;
        // The count follows the list, whatever changed it (a load, a create, a pushed alert, a delete).
        Alerts.CollectionChanged += (_, _) => Status = $"{Alerts.Count} alert(s)";
    }

    public ObservableCollection<Alert> Alerts { get; } = new();

    /// <summary>The last alert announced as hit.</summary>
    public Alert? LastFired { get; private set; }

    public async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;
        var response = await client.Notifications.GetAllAlertsAsync();
        // The null-conditional comparison treats a missing response the same as an unsuccessful
        // one.
        if (response?.Success != true)
        {
            Status = response?.Message ?? "Alerts not loaded";
            return;
        }
        await UiThread.RunAsync(() =>
        {
            Alerts.Clear();
            // A null Data list leaves the collection empty rather than failing.
            foreach (var alert in response.Data ?? Enumerable.Empty<Alert>())
                Alerts.Add(alert);
            Status = $"{Alerts.Count} alert(s)";
        });
    }

    public async Task<Alert?> CreateAsync(SymbolId? symbolId, EnAlertConditions condition, double value, EnAlertType type = EnAlertType.SoundAlertType)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return null;
        // The account id comes from the current session. A null symbolId is shown by SymbolName as
        // an account alert.
        var response = await client.Notifications.CreateAlertAsync(new NewAlertRequest
        {
            AccountId = SessionContextManager.Instance.AccountId,
            SymbolId = symbolId,
            Condition = condition,
            Type = type,
            Value = value
        });
        if (response?.Success != true || response.Data == null)
        {
            Status = response?.Message ?? "Alert not created";
            return null;
        }
        // The server's copy, with its id, is what goes into the list, so a later push for the same
        // id replaces this row rather than adding another.
        await UiThread.RunAsync(() => Upsert(response.Data));
        return response.Data;
    }

    public async Task<bool> UpdateAsync(Alert alert, EnAlertConditions condition, double value, bool enabled)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || alert == null)
            return false;
        // Symbol and type are taken from the existing alert; only the condition, value and enabled
        // flag can change here.
        var response = await client.Notifications.UpdateAlertsAsync(new UpdateAlertRequest
        {
            Id = alert.Id,
            AccountId = SessionContextManager.Instance.AccountId,
            SymbolId = alert.SymbolId,
            Condition = condition,
            Type = alert.Type,
            Value = value,
            Enabled = enabled
        });
        if (response?.Success != true || response.Data == null)
        {
            Status = response?.Message ?? "Alert not changed";
            return false;
        }
        await UiThread.RunAsync(() => Upsert(response.Data));
        return true;
    }

    public async Task<bool> DeleteAsync(Alert alert)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || alert == null)
            return false;
        var response = await client.Notifications.DeleteAlertAsync(alert.Id);
        if (response?.Success != true)
        {
            Status = response?.Message ?? "Alert not deleted";
            return false;
        }
        await UiThread.RunAsync(() =>
        {
            var row = Alerts.FirstOrDefault(a => a.Id == alert.Id);
            if (row != null) Alerts.Remove(row);
        });
        return true;
    }

    private void Upsert(Alert alert)
    {
        // Matches by id on a snapshot copy. Assigning at the index raises a replace change and
        // keeps the row in its place; an unknown id is appended.
        var index = Alerts.ToList().FindIndex(a => a.Id == alert.Id);
        if (index >= 0) Alerts[index] = alert;
        else Alerts.Add(alert);
    }

    /// <summary>The alert's symbol by name (its id when not cached); "Account" for an account alert.</summary>
    public static string SymbolName(Alert alert) => alert.SymbolId is { } id
        ? BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(id)?.Name ?? id.ToString()
        : "Account";

    private void OnAlertReceived(object? sender, Alert alert)
    {
        if (alert == null)
            return;
        // Each hit is announced once (the server sends the hit alert, disabled, with its hit time).
        bool fired = alert.HitDateTime != null && !alert.Enabled && _announced.Add((alert.Id, alert.HitDateTime.Value));
        // The alert is upserted whether or not it counts as a hit, so the list shows its new
        // state. The upsert is not awaited, so the announcement below may run before the row
        // changes.
        _ = UiThread.RunAsync(() => Upsert(alert));
        if (!fired)
            return;

        LastFired = alert;
        // The same text serves as both the journal entry and the toast body.
        string text = $"{SymbolName(alert)}: {alert.Condition} {alert.Value} (hit at {alert.HitPrice})";
        Journal.Add(JournalSource.Alert, $"🔔 Alert #{alert.Id} {text}");
        // The sound call has its own try, so a failure there still lets the toast appear.
        try { SoundService.Instance.PlaySound(SoundType.Alert); } catch { }
        ToastService.Instance.ShowWarning(text, "Alert");
    }
}
