/*
 * Runs the order window: it copies the client's cached symbols into a picker, follows the chosen
 * symbol's ticks, and turns the Sell, Buy, Place, Modify and Close buttons into trading-client
 * requests. The window is a new order until LoadPosition or LoadPendingOrder stores a position or
 * pending order, and those two fields then pick the path that Modify and Close take and the title
 * shown. Each request runs the same steps in order: check that a symbol and client exist, ask
 * TradeRequestValidator, check the SL/TP side, call the server, then finish through Fail or Done,
 * which set StatusMessage. The constructor subscribes OnTick to the client's TickReceived event,
 * so DetachLiveTicks has to run when the window closes, or the client's event keeps a reference to
 * this instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Trading.Orders;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Session;
using BriveTra.Utilities.Validators;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// One node of the order window's symbol picker: a symbol group (folder) or a symbol.
/// </summary>
public partial class SymbolPickerNode : ObservableObject
{
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private double _nodeOpacity = 1.0;

    public string Name { get; init; } = string.Empty;
    public bool IsFolder { get; init; }
    public MarketSymbol? Symbol { get; init; }
    /// <summary>
    /// Stays true when set by default; the tree builder sets it from whether the symbol's trade
    /// status is Open.
    /// </summary>
    public bool IsTradeAllowed { get; init; } = true;
    public ObservableCollection<SymbolPickerNode> Children { get; } = new();
}

/// <summary>
/// The order window: a market Sell/Buy with volume, SL and TP; a pending Buy/Sell Limit/Stop at a
/// price; modifying a position's SL/TP (or closing it, fully or in part); modifying a pending
/// order. Prices follow the symbol's ticks while the window is open.
/// </summary>
public partial class NewTradeWindowViewModel : ObservableObject
{
    /// <summary>The symbol tree, read once from the server and shared by all order windows.</summary>
    public static ObservableCollection<SymbolPickerNode> SharedSymbolTree { get; } = new();

    [ObservableProperty] private string _symbolName = string.Empty;
    [ObservableProperty] private SymbolId _symbolId;
    [ObservableProperty] private MarketSymbol? _selectedSymbol;
    [ObservableProperty] private double _bidPrice;
    [ObservableProperty] private double _askPrice;
    /// <summary>
    /// Five until a symbol or position supplies its own digits; it is used to round the auto-filled
    /// pending price and to format the SL/TP in the modify status text.
    /// </summary>
    [ObservableProperty] private int _priceDigits = 5;
    /// <summary>
    /// Null when the volume box is empty; every request and validation treats null as a volume of
    /// 0.
    /// </summary>
    [ObservableProperty] private double? _volume = 0.01;
    [ObservableProperty] private double _stopLoss;
    [ObservableProperty] private double _takeProfit;
    /// <summary>
    /// Zero means the price is not set yet; UpdatePrices then fills it with the mid price.
    /// </summary>
    [ObservableProperty] private double _pendingPrice;
    [ObservableProperty] private PendingOrderType _pendingOrderType = PendingOrderType.BuyLimit;
    [ObservableProperty] private OrderMode _orderMode = OrderMode.Market;
    [ObservableProperty] private int _transactionType;
    /// <summary>
    /// Null when the volume passes every rule; otherwise it holds the message for the first rule
    /// that failed.
    /// </summary>
    [ObservableProperty] private string? _volumeWarning;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _comment = string.Empty;

    /// <summary>
    /// Set only by LoadPosition; while it is set, Close and Modify act on this position and Title
    /// shows its ticket.
    /// </summary>
    private PositionViewModel? _position;
    /// <summary>
    /// Set only by LoadPendingOrder; while it is set, Place sends an update, Close deletes the
    /// order and Modify is sent down the Place path.
    /// </summary>
    private PendingOrder? _pendingOrder;
    /// <summary>
    /// The SL/TP as loaded or as last accepted by the server; HasSLTPChanged compares the edited
    /// values against these two.
    /// </summary>
    private double _originalStopLoss;
    private double _originalTakeProfit;
    /// <summary>
    /// Prevents a second subscription to TickReceived, and lets DetachLiveTicks know whether there
    /// is one to remove.
    /// </summary>
    private bool _ticksAttached;

    public NewTradeWindowViewModel()
    {
        // When no client exists, both calls return without doing anything, and nothing in this
        // class retries them later.
        FillSymbols();
        AttachLiveTicks();
    }

    public ObservableCollection<MarketSymbol> SymbolsList { get; } = new();
    /// <summary>
    /// Returns the static collection, so every open window binds to the same tree.
    /// </summary>
    public ObservableCollection<SymbolPickerNode> SymbolTree => SharedSymbolTree;
    public PendingOrderType[] PendingOrderTypes { get; } = { PendingOrderType.BuyLimit, PendingOrderType.SellLimit, PendingOrderType.BuyStop, PendingOrderType.SellStop };

    public bool IsMarketExecutionOrder => OrderMode is OrderMode.Market or OrderMode.MarketExecution;
    public bool IsPendingMode => OrderMode == OrderMode.PendingOrder;
    public bool IsModifyMode => OrderMode == OrderMode.ModifyPosition;
    public bool IsSymbolPickerEnabled => !IsModifyMode && _pendingOrder == null;

    /// <summary>The modified pending order's ticket, or null for a new order.</summary>
    public TicketId? PendingOrderTicket => _pendingOrder?.Id;

    /// <summary>The price the SL/TP auto-fill starts from: the position's open price, the pending price or the ask.</summary>
    public double EntryPrice => _position?.Price ?? (IsPendingMode ? PendingPrice : AskPrice);

    /// <summary>
    /// The 1e-12 tolerance keeps floating-point noise from showing as an edit; the result is always
    /// false when there is no position, including in pending-order windows.
    /// </summary>
    public bool HasSLTPChanged => _position != null &&
        (Math.Abs(StopLoss - _originalStopLoss) > 1e-12 || Math.Abs(TakeProfit - _originalTakeProfit) > 1e-12);

    public double VolumeMaximum => SymbolId.IsValid ? SymbolTradingRules.GetVolumeRule(SymbolId).Max : 0;

    /// <summary>
    /// A position takes priority over a pending order, and a window with neither shows "New Order".
    /// </summary>
    public string Title => _position != null ? $"Position #{_position.Ticket} {SymbolName}"
        : _pendingOrder != null ? $"Order #{_pendingOrder.Id} {SymbolName}"
        : string.IsNullOrEmpty(SymbolName) ? "New Order" : $"New Order - {SymbolName}";

    /// <summary>
    /// The mode flags are computed properties with no backing fields, so each one has to be raised
    /// here by hand.
    /// </summary>
    partial void OnOrderModeChanged(OrderMode value)
    {
        OnPropertyChanged(nameof(IsMarketExecutionOrder));
        OnPropertyChanged(nameof(IsPendingMode));
        OnPropertyChanged(nameof(IsModifyMode));
        OnPropertyChanged(nameof(IsSymbolPickerEnabled));
    }

    partial void OnSelectedSymbolChanged(MarketSymbol? value)
    {
        // A cleared selection is ignored, and the symbol that was chosen before stays in effect.
        if (value == null)
            return;
        SymbolName = value.Symbol;
        SymbolId = value.SymbolId;
        if (value.Digits > 0) PriceDigits = value.Digits;
        // Resetting the price to 0 for a new order lets the UpdatePrices call below fill in the
        // new symbol's mid price; an order being modified keeps its own price.
        if (_pendingOrder == null) PendingPrice = 0;
        if (value.Bid > 0 && value.Ask > 0) UpdatePrices(value.Bid, value.Ask);
    }

    partial void OnSymbolNameChanged(string value) => OnPropertyChanged(nameof(Title));

    partial void OnSymbolIdChanged(SymbolId value)
    {
        // The volume maximum and the warning depend on the symbol's volume rule, so both are
        // recomputed for the new symbol.
        OnPropertyChanged(nameof(VolumeMaximum));
        RevalidateVolume();
        var client = BriveTraClientService.Instance.Client;
        if (client != null && value.IsValid)
        {
            var symbol = client.MarketData.GetCachedSymbol(value);
            if (symbol != null)
            {
                if (symbol.Digits > 0) PriceDigits = symbol.Digits;
                // Prices come from the cache only when none are set yet; after that, ticks keep
                // them current.
                if (BidPrice <= 0 && symbol.Bid > 0) UpdatePrices(symbol.Bid, symbol.Ask);
            }
            // The subscription is what makes ticks for this symbol reach OnTick.
            if (!client.MarketData.IsSymbolSubscribed(value))
                client.MarketData.SubscribeToSymbol(value);
        }
    }

    partial void OnVolumeChanged(double? value) => RevalidateVolume();

    partial void OnStopLossChanged(double value) => OnPropertyChanged(nameof(HasSLTPChanged));

    partial void OnTakeProfitChanged(double value) => OnPropertyChanged(nameof(HasSLTPChanged));

    /// <summary>
    /// Checks the volume against the symbol's rule (positive, min, max, step) and shows the
    /// trading layer's message for the first rule broken; clears the warning when it passes.
    /// </summary>
    public void RevalidateVolume(EnSideType side = EnSideType.Buy)
    {
        // Without a symbol, only a positive volume is required; a null volume compares as not
        // greater than 0, so it gets the VolumeInvalid message.
        if (!SymbolId.IsValid)
        {
            VolumeWarning = Volume > 0 ? null : TradabilityGuardMessage(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason.VolumeInvalid);
            return;
        }
        // The rule checks min, max and step for the given side; by default that side is Buy, and
        // OpenMarketAsync passes the real side.
        VolumeWarning = SymbolTradingRules.TryValidate(SymbolId, Volume ?? 0, side, out var reason) ? null : reason;
    }

    private static string TradabilityGuardMessage(BriveTra.Core.Models.Market.Symbols.EnTradabilityReason reason)
        => BriveTra.Trading.Symbols.TradabilityGuard.Describe(reason, "Order").Message;

    public void UpdatePrices(double bid, double ask)
    {
        BidPrice = bid;
        AskPrice = ask;
        // Fills the pending price only when it is unset; for example, bid 1.10000 and ask 1.10020
        // with 5 digits give 1.1001.
        if (PendingPrice <= 0 && bid > 0)
            PendingPrice = Math.Round((bid + ask) / 2, PriceDigits);
        OnPropertyChanged(nameof(EntryPrice));
    }

    /// <summary>Fills the window from a position (modify / close).</summary>
    public void LoadPosition(PositionViewModel position)
    {
        _position = position;
        SymbolName = position.Symbol;
        SymbolId = position.SymbolId;
        PriceDigits = position.SymbolDigits;
        Volume = position.Lots;
        // Null levels become 0, which means none, and the baselines are set in the same statement
        // so HasSLTPChanged starts out false.
        StopLoss = _originalStopLoss = position.StopLossValue ?? 0;
        TakeProfit = _originalTakeProfit = position.TakeProfitValue ?? 0;
        // _position is a plain field, so every property that reads it has to be raised by hand.
        OnPropertyChanged(nameof(IsSymbolPickerEnabled));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(EntryPrice));
        OnPropertyChanged(nameof(HasSLTPChanged));
    }

    /// <summary>Fills the window from a pending order (modify / delete).</summary>
    public void LoadPendingOrder(PendingOrder order)
    {
        _pendingOrder = order;
        // _pendingOrder is stored first so that the mode change, which raises
        // IsSymbolPickerEnabled, already sees the order and locks the picker.
        OrderMode = OrderMode.PendingOrder;
        SymbolName = order.SymbolName;
        // Setting the symbol can auto-fill a mid price through UpdatePrices; assigning the order's
        // price afterwards replaces that mid price. The digits also come from the cached symbol at
        // this step.
        SymbolId = order.SymbolId;
        Volume = order.Amount;
        PendingPrice = order.Price;
        StopLoss = order.StopLoss ?? 0;
        TakeProfit = order.TakeProfit ?? 0;
        // Any type other than the three listed falls back to BuyLimit.
        PendingOrderType = order.Type switch
        {
            EnPendingType.SellLimit => PendingOrderType.SellLimit,
            EnPendingType.BuyStop => PendingOrderType.BuyStop,
            EnPendingType.SellStop => PendingOrderType.SellStop,
            _ => PendingOrderType.BuyLimit
        };
        OnPropertyChanged(nameof(IsSymbolPickerEnabled));
        OnPropertyChanged(nameof(PendingOrderTicket));
        OnPropertyChanged(nameof(Title));
    }

    // ── Orders ───────────────────────────────────────────────────────

    public Task<bool> OnSellButtonClickRequest() => OpenMarketAsync(EnSideType.Sell);

    public Task<bool> OnBuyButtonClickRequest() => OpenMarketAsync(EnSideType.Buy);

    private async Task<bool> OpenMarketAsync(EnSideType side)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !SymbolId.IsValid)
            return Fail("Choose a symbol first.");

        var operation = side == EnSideType.Buy ? TradeOperation.OpenBuy : TradeOperation.OpenSell;
        // Revalidating with the real side first leaves a side-specific message in VolumeWarning,
        // and a failure below reports that message.
        RevalidateVolume(side);
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, operation, Volume ?? 0, SymbolName))
            return Fail(VolumeWarning ?? "Order blocked.");
        // The SL/TP is checked against the price this side fills at: the ask for a buy and the bid
        // for a sell.
        if (!TryValidateSLTP(side == EnSideType.Buy ? AskPrice : BidPrice, side, out var sltpError))
            return Fail(sltpError);

        IsBusy = true;
        try
        {
            string label = side == EnSideType.Buy ? "Buy" : "Sell";
            var response = await client.Trading.OpenMarketOrderAsync(new NewMarketOrderRequest(side, Volume ?? 0, SymbolId, Comment)
            {
                AccountId = SessionContextManager.Instance.AccountId
            });
            // A refused or empty response ends the request here, so the Data! access below only
            // runs after the order was accepted.
            if (!MarketOrderResponseGuard.IsAccepted(response, label, out var reason, volume: Volume))
                return Fail(reason);

            var ticket = response.Data!.Id;
            Journal.Add(JournalSource.Trading, $"✅ {label} {Volume:0.##} {SymbolName} at {response.Data.OpenPrice} #{ticket}");
            SoundService.Instance.PlaySound(SoundType.PositionOpen);

            // SL/TP goes out as a second request after the position opens; if that request is
            // refused, the position stays open and the method still returns false.
            if (StopLoss > 0 || TakeProfit > 0)
            {
                var sltp = await client.Trading.CreateSLTPOrderAsync(ticket, Volume ?? 0, StopLoss > 0 ? StopLoss : null, TakeProfit > 0 ? TakeProfit : null);
                if (sltp?.Success != true)
                    return Fail($"Position #{ticket} opened, but SL/TP was refused: {sltp?.Message}");
            }
            PositionLineService.Instance.RequestTradePanelRefresh();
            return Done($"{label} {Volume:0.##} {SymbolName} #{ticket}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Places the pending order, or changes it when the window was opened on one.</summary>
    public async Task<bool> OnPlaceButtonClickRequest()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || !SymbolId.IsValid)
            return Fail("Choose a symbol first.");
        if (PendingPrice <= 0)
            return Fail("Enter the order price.");

        // BuyLimit and BuyStop are the buy side; the other two types are the sell side.
        bool isBuy = PendingOrderType is PendingOrderType.BuyLimit or PendingOrderType.BuyStop;
        // An update always uses ModifyPending, whichever side the order is on.
        var operation = _pendingOrder != null ? TradeOperation.ModifyPending : isBuy ? TradeOperation.CreatePendingBuy : TradeOperation.CreatePendingSell;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, operation, Volume ?? 0, SymbolName))
            return Fail(VolumeWarning ?? "Order blocked.");
        // For a pending order, the SL/TP sides are measured from the pending price rather than
        // from the live quote.
        if (!TryValidateSLTP(PendingPrice, isBuy ? EnSideType.Buy : EnSideType.Sell, out var sltpError))
            return Fail(sltpError);

        IsBusy = true;
        try
        {
            double? sl = StopLoss > 0 ? StopLoss : null;
            double? tp = TakeProfit > 0 ? TakeProfit : null;
            var response = _pendingOrder != null
                ? await client.Trading.UpdatePendingOrderAsync(_pendingOrder.Id, PendingPrice, Volume ?? 0, sl, tp, Comment)
                : await client.Trading.CreatePendingOrderAsync(SymbolId, ToPendingType(PendingOrderType), Volume ?? 0, PendingPrice, sl, tp, null, Comment);
            // An update also counts as failed when the server answers with no Data.
            if (response?.Success != true || response.Data == null)
                return Fail(response?.Message ?? "No response from trading server.");

            SoundService.Instance.PlaySound(_pendingOrder != null ? SoundType.OrderModify : SoundType.OrderPlaced);
            PositionLineService.Instance.RequestTradePanelRefresh();
            return Done($"{PendingOrderType} {Volume:0.##} {SymbolName} at {PendingPrice} #{response.Data.Id}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Sends the position's new SL/TP (creating, changing or removing its SL/TP order).</summary>
    public async Task<bool> OnModifyButtonClickRequest()
    {
        if (_pendingOrder != null)
            return await OnPlaceButtonClickRequest();

        var client = BriveTraClientService.Instance.Client;
        if (client == null || _position == null)
            return Fail("No position to modify.");
        // The validator gets a volume of 0 because only the levels change.
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, TradeOperation.ModifySLTP, 0, SymbolName))
            return Fail("Modify blocked.");

        double? sl = StopLoss > 0 ? StopLoss : null;
        double? tp = TakeProfit > 0 ? TakeProfit : null;
        // Reads every SL/TP order and takes the first one that belongs to this position.
        var existing = (await client.Trading.GetAllSLTPOrdersAsync())?.Data?.FirstOrDefault(o => o.PositionId == _position.Ticket);
        BriveTra.Core.Models.Common.Responses.ApiResponse<SLTPOrder>? updated = null;
        BriveTra.Core.Models.Common.Responses.ApiResponse<bool>? deleted = null;
        // There are four outcomes. No existing order and a level set: create one. An existing
        // order with both levels cleared: delete it. An existing order with a level set: update
        // it. No order and no level: no call is made.
        if (existing == null && (sl.HasValue || tp.HasValue))
            updated = await client.Trading.CreateSLTPOrderAsync(_position.Ticket, _position.Lots, sl, tp);
        else if (existing != null && !sl.HasValue && !tp.HasValue)
            deleted = await client.Trading.DeleteSLTPOrderAsync(existing.Id);
        else if (existing != null)
            updated = await client.Trading.UpdateSLTPOrderAsync(existing.Id, _position.Lots, sl, tp);

        // The no-call case leaves both results null, and the final true counts it as a success.
        bool ok = (updated?.Success ?? deleted?.Success ?? true);
        if (!ok)
            return Fail(updated?.Message ?? deleted?.Message ?? "Modify refused.");

        // Moving the baselines to the values just sent makes HasSLTPChanged false again.
        _originalStopLoss = StopLoss;
        _originalTakeProfit = TakeProfit;
        OnPropertyChanged(nameof(HasSLTPChanged));
        SoundService.Instance.PlaySound(SoundType.OrderModify);
        PositionLineService.Instance.RequestTradePanelRefresh();
        return Done($"#{_position.Ticket} SL {StopLoss.ToString($"F{PriceDigits}")} TP {TakeProfit.ToString($"F{PriceDigits}")}");
    }

    /// <summary>
    /// Closes the position at market for the window's volume (less than the open volume closes
    /// part of it), or deletes the pending order the window was opened on.
    /// </summary>
    public async Task<bool> OnCloseButtonClickRequest()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return Fail("Not connected.");

        if (_pendingOrder != null)
        {
            if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, TradeOperation.DeletePending, 0, SymbolName))
                return Fail("Delete blocked.");
            var deleted = await client.Trading.DeletePendingOrderAsync(_pendingOrder.Id);
            if (deleted?.Success != true)
                return Fail(deleted?.Message ?? "Delete refused.");
            PositionLineService.Instance.RequestTradePanelRefresh();
            return Done($"Order #{_pendingOrder.Id} deleted");
        }

        if (_position == null)
            return Fail("No position to close.");
        // This pattern rejects both a null volume and a volume of zero or less.
        if (Volume is not > 0)
            return Fail(VolumeWarning ?? "Close blocked.");
        // For example, with 1.00 lots open, a volume of 0.40 is a partial close of 0.40, while a
        // volume of 1.50 is not less than the open lots, so it becomes a full close of 1.00.
        bool partial = Volume < _position.Lots;
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(SymbolId, partial ? TradeOperation.PartialClose : TradeOperation.Close, Volume ?? 0, SymbolName))
            return Fail("Close blocked.");

        var result = await client.Trading.CloseMarketOrderAsync(new CloseMarketOrderRequest
        {
            AccountId = SessionContextManager.Instance.AccountId,
            PositionId = _position.Ticket,
            Amount = partial ? Volume ?? 0 : _position.Lots
        });
        if (result?.Success != true)
            return Fail(result?.Message ?? "Close refused.");

        SoundService.Instance.PlaySound(SoundType.PositionClose);
        PositionLineService.Instance.RequestTradePanelRefresh();
        return Done(partial ? $"Partial close {Volume:0.##} of #{_position.Ticket}" : $"Position #{_position.Ticket} closed");
    }

    public Task ClearStopLoss()
    {
        // Zero is sent as no stop loss in every request path.
        StopLoss = 0;
        return Task.CompletedTask;
    }

    public Task ClearTakeProfit()
    {
        TakeProfit = 0;
        return Task.CompletedTask;
    }

    /// <summary>Checks that a given SL/TP lies on its side of the order's price (012 OrderValidator).</summary>
    private bool TryValidateSLTP(double openPrice, EnSideType side, out string error)
    {
        try
        {
            // A level of 0 is skipped; OrderValidator throws OrderException when a level is on the
            // wrong side, so a bad stop loss stops the check before the take profit is looked at.
            if (StopLoss > 0) OrderValidator.ValidateStopLoss(StopLoss, openPrice, side);
            if (TakeProfit > 0) OrderValidator.ValidateTakeProfit(TakeProfit, openPrice, side);
            error = string.Empty;
            return true;
        }
        catch (BriveTra.Core.Exceptions.OrderException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Always returns false so that callers can write return Fail(...); every failure is also
    /// written to the journal.
    /// </summary>
    private bool Fail(string message)
    {
        StatusMessage = message;
        Journal.Add(JournalSource.Trading, $"❌ {message}");
        return false;
    }

    /// <summary>
    /// Writes no journal entry; the market-open path writes its own entry before it gets here.
    /// </summary>
    private bool Done(string message)
    {
        StatusMessage = "✅ " + message;
        return true;
    }

    /// <summary>
    /// Reverses the mapping in LoadPendingOrder, with BuyLimit as the fallback here as well.
    /// </summary>
    private static EnPendingType ToPendingType(PendingOrderType type) => type switch
    {
        PendingOrderType.SellLimit => EnPendingType.SellLimit,
        PendingOrderType.BuyStop => EnPendingType.BuyStop,
        PendingOrderType.SellStop => EnPendingType.SellStop,
        _ => EnPendingType.BuyLimit
    };

    // ── Symbols and live prices ──────────────────────────────────────

    private void FillSymbols()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;

        // Each window fills its own list, sorted by name, from the client's cache, using copies
        // that are set without raising change notifications.
        foreach (var s in client.MarketData.GetCachedSymbols().OrderBy(s => s.Name))
        {
            var item = new MarketSymbol();
            item.SetValuesWithoutNotification(s.Name, s.Id, s.Bid, s.Ask, s.High, s.Low, s.Digits, s.ContractSize);
            SymbolsList.Add(item);
        }

        // The tree is built only while the shared tree is empty; the build is started without
        // being awaited.
        if (SharedSymbolTree.Count == 0)
            _ = BuildSymbolTreeAsync();
    }

    private async Task BuildSymbolTreeAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null)
            return;
        try
        {
            // A null response gives an empty list, and so a tree with no folders.
            var groups = (await client.MarketData.GetTreeSymbolsAsync())?.Data?.ToList() ?? new();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Two windows can start a build at the same time; because both fill the tree on
                // the UI thread, this second check keeps the folders from being added twice.
                if (SharedSymbolTree.Count > 0)
                    return;
                foreach (var group in groups)
                {
                    var folder = new SymbolPickerNode { Name = group.Name ?? $"Group {group.Id}", IsFolder = true };
                    foreach (var item in SymbolsList)
                    {
                        var symbol = client.MarketData.GetCachedSymbol(item.SymbolId);
                        // A symbol goes into a group when its ParentId matches the group's id, and
                        // its node shares the MarketSymbol object from this window's list.
                        if (symbol?.ParentId?.Value == group.Id)
                            folder.Children.Add(new SymbolPickerNode { Name = item.Symbol, Symbol = item, IsTradeAllowed = symbol.TradeStatus == EnTradeStatus.Open });
                    }
                    // Groups with no symbols are left out of the tree.
                    if (folder.Children.Count > 0)
                        SharedSymbolTree.Add(folder);
                }
            });
        }
        catch (Exception ex)
        {
            // The tree stays empty after a failure, so the next window that opens tries to build
            // it again.
            Journal.Add(JournalSource.UI, $"Symbol tree not loaded: {ex.Message}");
        }
    }

    private void AttachLiveTicks()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || _ticksAttached)
            return;
        client.MarketData.TickReceived += OnTick;
        _ticksAttached = true;
    }

    /// <summary>Stops following the symbol's ticks (the window closed).</summary>
    public void DetachLiveTicks()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client != null && _ticksAttached)
            client.MarketData.TickReceived -= OnTick;
        // The flag is cleared even when there is no client, so the window counts as detached
        // either way.
        _ticksAttached = false;
    }

    private void OnTick(object? sender, MarketTickQuote tick)
    {
        // Ticks for other symbols and ticks with no bid are dropped.
        if (tick == null || tick.SymbolId != SymbolId || tick.Bid <= 0)
            return;
        // Without a running Avalonia application, the prices are updated on the calling thread;
        // otherwise the update is posted to the UI thread, because it changes bound properties.
        if (Avalonia.Application.Current == null)
            UpdatePrices(tick.Bid, tick.Ask);
        else
            Dispatcher.UIThread.Post(() => UpdatePrices(tick.Bid, tick.Ask));
    }
}
