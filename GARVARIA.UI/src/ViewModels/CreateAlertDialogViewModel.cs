using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// A price alert for the active chart's symbol: condition (bid/ask above/below), price and how it
/// rings; Create sends it to the server and closes the dialog.
/// </summary>
public partial class CreateAlertDialogViewModel : ObservableObject
{
    private readonly Avalonia.Controls.Window _dialog;

    [ObservableProperty] private string _symbolName = string.Empty;
    [ObservableProperty] private EnAlertConditions _condition = EnAlertConditions.BidGreater;
    [ObservableProperty] private double? _price;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public CreateAlertDialogViewModel(Avalonia.Controls.Window dialog)
    {
        _dialog = dialog;
        var active = MdiChartService.Instance.GetActiveChartSymbolInfo();
        if (active is { } info)
        {
            SymbolName = info.SymbolName;
            SymbolId = info.SymbolId;
            var symbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(info.SymbolId);
            if (symbol != null)
                Price = symbol.Bid;
        }
    }

    /// <summary>The dialog filled in from an existing alert; Modify sends the change through the Alerts pane's model.</summary>
    public CreateAlertDialogViewModel(Avalonia.Controls.Window dialog, Alert alert, AlertsViewModel alerts)
    {
        _dialog = dialog;
        _alert = alert;
        _alerts = alerts;
        SymbolName = AlertsViewModel.SymbolName(alert);
        SymbolId = alert.SymbolId ?? default;
        Condition = alert.Condition;
        Price = alert.Value;
    }

    private readonly Alert? _alert;
    private readonly AlertsViewModel? _alerts;

    /// <summary>The dialog's action: Create for a new alert, Modify for an existing one.</summary>
    public string ActionText => _alert == null ? "Create" : "Modify";

    public SymbolId SymbolId { get; }

    public IReadOnlyList<EnAlertConditions> Conditions { get; } = new[]
    {
        EnAlertConditions.BidGreater, EnAlertConditions.BidLess, EnAlertConditions.AskGreater, EnAlertConditions.AskLess
    };

    [RelayCommand]
    private async Task CreateAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !SymbolId.IsValid || Price is not > 0)
        {
            ErrorMessage = "Choose a symbol and a price above 0.";
            return;
        }
        if (_alert != null && _alerts != null)
        {
            // A modified alert is armed again at its new condition and price.
            if (await _alerts.UpdateAsync(_alert, Condition, Price.Value, enabled: true))
                _dialog.Close(true);
            else
                ErrorMessage = _alerts.Status ?? "The alert was refused.";
            return;
        }
        var response = await client.Notifications.CreateAlertAsync(new NewAlertRequest
        {
            AccountId = BriveTra.Infrastructure.Session.SessionContextManager.Instance.AccountId,
            SymbolId = SymbolId,
            Condition = Condition,
            Type = EnAlertType.SoundAlertType,
            Value = Price.Value
        });
        if (response?.Success == true)
            _dialog.Close(true);
        else
            ErrorMessage = response?.Message ?? "The alert was refused.";
    }

    [RelayCommand]
    private void Cancel() => _dialog.Close(false);
}
