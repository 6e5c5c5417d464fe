/*
 * Drives the Symbols dialog. Loading starts in the constructor and fetches all symbols, sorted by
 * name, and the group tree under a "Symbols" root. Saved custom symbols go under a synthetic
 * Custom group. Choosing a category rebuilds the symbol list from the flat cache and marks the
 * symbols Market Watch already shows. Choosing a symbol fills the specification rows and clears
 * bars and ticks. Bars come from one history request, and ticks are gathered live through a
 * TickReceived handler that StopLiveTicks detaches.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Core.Models.Market.Candles;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using Candle = BriveTra.Core.Models.Market.Candles.Candle;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using GARVARIA.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The Symbols dialog: symbols by group, shown in or hidden from Market Watch, the selected
/// symbol's specification, its bars for a date range and its ticks as they arrive.
/// </summary>
public partial class SymbolsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Holds every loaded and custom symbol; the Symbols list is always filtered from here.
    /// </summary>
    private readonly List<Symbol> _allSymbols = new();
    /// <summary>
    /// Ticks of any other symbol are ignored by the live handler. _tickHandler keeps the delegate
    /// so StopLiveTicks can detach that same delegate.
    /// </summary>
    private SymbolId _liveTicksSymbol;
    private EventHandler<MarketTickQuote>? _tickHandler;

    /// <summary>Timeframes offered for bars: (program number, label).</summary>
    public static IReadOnlyList<(int Period, string Label)> BarPeriods { get; } = new[]
    {
        (1, "M1"), (2, "M5"), (3, "M15"), (4, "M30"), (5, "H1"), (6, "H4"), (7, "D1"), (8, "W1"), (9, "MN")
    };

    public SymbolsWindowViewModel()
    {
        // Bars default to yesterday through tomorrow midnight, and ticks to today through tomorrow
        // midnight, all at the local offset. The fields are set directly, so no change
        // notifications fire.
        var today = DateTimeOffset.Now.Date;
        _barsFromDate = new DateTimeOffset(today.AddDays(-1));
        _barsToDate = new DateTimeOffset(today.AddDays(1));
        _ticksFromDate = new DateTimeOffset(today);
        _ticksToDate = new DateTimeOffset(today.AddDays(1));
        // Loading starts here. Callers can await InitializationTask to know the tree and the
        // symbol cache are ready.
        InitializationTask = LoadAsync();
        // The handler receives the recipient as vm instead of capturing this, so the weak
        // registration does not keep the dialog alive.
        WeakReferenceMessenger.Default.Register<SymbolsWindowViewModel, CustomSymbolCreatedMessage>(
            this, (vm, message) => vm.AddCustomSymbol(message.Symbol));
    }

    /// <summary>The group node that lists the custom symbols (CustomSymbolWindow), after the server's groups.</summary>
    private const ulong CustomGroupId = ulong.MaxValue;

    public Task InitializationTask { get; }

    public ObservableCollection<SymbolCategoryItem> Categories { get; } = new();
    public ObservableCollection<SymbolListItem> Symbols { get; } = new();
    public ObservableCollection<SpecRow> SpecificationRows { get; } = new();
    public ObservableCollection<Candle> Bars { get; } = new();
    public ObservableCollection<MarketTickQuote> Ticks { get; } = new();
    public IReadOnlyList<string> BarPeriodLabels { get; } = BarPeriods.Select(p => p.Label).ToList();

    [ObservableProperty] private SymbolCategoryItem? _selectedCategory;
    [ObservableProperty] private SymbolListItem? _selectedSymbol;
    [ObservableProperty] private string _selectedTab = "Specification";
    [ObservableProperty] private int _barPeriodIndex;
    [ObservableProperty] private DateTimeOffset? _barsFromDate;
    [ObservableProperty] private DateTimeOffset? _barsToDate;
    [ObservableProperty] private DateTimeOffset? _ticksFromDate;
    [ObservableProperty] private DateTimeOffset? _ticksToDate;
    [ObservableProperty] private string _statusText = string.Empty;

    public bool IsSpecificationTab => SelectedTab == "Specification";
    public bool IsBarsTab => SelectedTab == "Bars";
    public bool IsTicksTab => SelectedTab == "Ticks";

    /// <summary>
    /// Resolved on each use. When it is null, show and hide do nothing and no symbol counts as
    /// shown.
    /// </summary>
    private static SymbolsViewModel? MarketWatch => App.Services?.GetService<SymbolsViewModel>();

    private async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        // Without a client nothing loads and Categories stays empty, so AddCustomSymbol and
        // SelectSymbolByName return early.
        if (client == null)
            return;

        var symbols = await client.MarketData.GetAllSymbolsAsync();
        var groups = await client.MarketData.GetTreeSymbolsAsync();
        _allSymbols.Clear();
        if (symbols.Success && symbols.Data != null)
            _allSymbols.AddRange(symbols.Data.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase));

        var root = new SymbolCategoryItem("Symbols", null);
        if (groups.Success && groups.Data != null)
        {
            var all = groups.Data.ToList();
            // Adds the groups whose parent is the given one, treating a null parent as 0, then
            // adds their children recursively. A group whose Id equals that parent is skipped, so
            // it is never listed under itself.
            void AddChildren(SymbolCategoryItem node, ulong? parent)
            {
                foreach (var g in all.Where(g => (g.ParentId ?? 0) == (parent ?? 0) && g.Id != (parent ?? 0)))
                {
                    var child = new SymbolCategoryItem(g.Name ?? g.Id.ToString(), g.Id);
                    node.Children.Add(child);
                    AddChildren(child, g.Id);
                }
            }
            AddChildren(root, null);
        }
        Categories.Clear();
        Categories.Add(root);
        // Custom symbols are added only after Categories holds the root, because AddCustomSymbol
        // needs it.
        foreach (var custom in CustomSymbolWindowViewModel.LoadSaved())
            AddCustomSymbol(custom);
    }

    /// <summary>
    /// Lists a custom symbol under the Custom group (replacing one of the same name), with the
    /// digits, tick size and volumes of its form.
    /// </summary>
    private void AddCustomSymbol(CustomSymbol custom)
    {
        // Until LoadAsync has put the root in place, the symbol is not added.
        if (Categories.Count == 0)
            return;
        // The Custom node is created only for the first custom symbol.
        if (Categories[0].Children.All(c => c.GroupId != CustomGroupId))
            Categories[0].Children.Add(new SymbolCategoryItem("Custom", CustomGroupId));

        // Removing any old entry of the same name first keeps one custom symbol per name.
        _allSymbols.RemoveAll(s => s.ParentId?.Value == CustomGroupId && string.Equals(s.Name, custom.Symbol, StringComparison.OrdinalIgnoreCase));
        // Ids count down from CustomGroupId. The first custom symbol gets ulong.MaxValue - 1 and
        // the next gets MaxValue - 2. Replacing the one at MaxValue - 1 while MaxValue - 2 remains
        // gives MaxValue - 3.
        _allSymbols.Add(new Symbol
        {
            Id = new SymbolId(_allSymbols.Where(s => s.ParentId?.Value == CustomGroupId).Select(s => s.Id.Value).DefaultIfEmpty(CustomGroupId).Min() - 1),
            ParentId = new SymbolId(CustomGroupId),
            Name = custom.Symbol,
            Description = custom.Description,
            Digits = custom.Digits,
            TickSize = (double)custom.TickSize,
            MinVolume = (double)custom.VolumeMin,
            MaxVolume = (double)custom.VolumeMax,
            VolumeStep = (double)custom.VolumeStep
        });
        RefreshSymbols();
    }

    partial void OnSelectedCategoryChanged(SymbolCategoryItem? value) => RefreshSymbols();

    /// <summary>
    /// Any change of symbol, including to none, clears bars and stops live ticks, so nothing from
    /// the previous symbol stays listed.
    /// </summary>
    partial void OnSelectedSymbolChanged(SymbolListItem? value)
    {
        SpecificationRows.Clear();
        if (value != null)
        {
            foreach (var row in new SymbolSpecificationViewModel(value.Symbol).Rows)
                SpecificationRows.Add(row);
        }
        Bars.Clear();
        StopLiveTicks();
        Ticks.Clear();
    }

    /// <summary>
    /// The three tab flags are computed properties, so each needs its own notification when
    /// SelectedTab changes.
    /// </summary>
    partial void OnSelectedTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsSpecificationTab));
        OnPropertyChanged(nameof(IsBarsTab));
        OnPropertyChanged(nameof(IsTicksTab));
    }

    /// <summary>Lists the symbols of the selected group and the groups under it.</summary>
    private void RefreshSymbols()
    {
        // Holds the ids Market Watch lists now; each row's IsShown is taken from this set.
        var shown = MarketWatch?.Symbols.Select(s => s.SymbolId).ToHashSet() ?? new HashSet<SymbolId>();
        var groupIds = new HashSet<ulong>();
        void Collect(SymbolCategoryItem node)
        {
            if (node.GroupId is ulong id) groupIds.Add(id);
            foreach (var child in node.Children) Collect(child);
        }
        // The selected node and every group below it count, so a parent group also lists the
        // symbols of its subgroups.
        if (SelectedCategory != null)
            Collect(SelectedCategory);

        Symbols.Clear();
        foreach (var symbol in _allSymbols)
        {
            // With no category, or with the root and its null GroupId, every symbol is listed.
            // Otherwise a symbol without a ParentId is left out.
            var inGroup = SelectedCategory?.GroupId == null || (symbol.ParentId is SymbolId parent && groupIds.Contains(parent.Value));
            if (inGroup)
                Symbols.Add(new SymbolListItem(symbol, shown.Contains(symbol.Id)));
        }
    }

    /// <summary>
    /// Selects the category holding the symbol and the symbol itself; false when no symbol has
    /// that name.
    /// </summary>
    public bool SelectSymbolByName(string name)
    {
        var symbol = _allSymbols.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (symbol == null || Categories.Count == 0)
            return false;

        // Searches depth-first for the node of the symbol's group. A symbol with no ParentId, or
        // whose group is not in the tree, falls back to the root.
        SymbolCategoryItem? Find(SymbolCategoryItem node) =>
            symbol.ParentId is SymbolId parent && node.GroupId == parent.Value ? node : node.Children.Select(Find).FirstOrDefault(n => n != null);
        // Changing the category rebuilds Symbols through OnSelectedCategoryChanged, so the symbol
        // is then looked up in the new list.
        SelectedCategory = Find(Categories[0]) ?? Categories[0];
        SelectedSymbol = Symbols.FirstOrDefault(s => s.SymbolId == symbol.Id);
        return SelectedSymbol != null;
    }

    /// <summary>
    /// Adds one symbol at a time, awaiting each, and marks a row shown only after its add returns.
    /// </summary>
    public async Task ShowSymbolsAsync(List<SymbolListItem> items)
    {
        var marketWatch = MarketWatch;
        if (marketWatch == null)
            return;
        foreach (var item in items)
        {
            await marketWatch.AddSymbolToDisplayListAsync(item.Name);
            item.IsShown = true;
        }
    }

    public async void ShowSymbol()
    {
        if (SelectedSymbol != null)
            await ShowSymbolsAsync(new List<SymbolListItem> { SelectedSymbol });
    }

    public async void HideSymbol()
    {
        if (SelectedSymbol != null)
            await HideSymbolsAsync(new List<SymbolListItem> { SelectedSymbol });
    }

    /// <summary>
    /// The rows are listed before any are shown, so the set acted on is fixed at the time of the
    /// call.
    /// </summary>
    public async void ShowAllSymbolsInGroup() => await ShowSymbolsAsync(Symbols.Where(s => !s.IsShown).ToList());

    public async void HideAllSymbolsInGroup() => await HideSymbolsAsync(Symbols.Where(s => s.IsShown).ToList());

    private static async Task HideSymbolsAsync(List<SymbolListItem> items)
    {
        var marketWatch = MarketWatch;
        if (marketWatch == null)
            return;
        foreach (var item in items)
        {
            await marketWatch.RemoveSymbolFromDisplayListAsync(item.SymbolId);
            item.IsShown = false;
        }
    }

    /// <summary>Asks the server for the selected symbol's bars of the chosen timeframe and range.</summary>
    public async Task LoadBarsDataAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || SelectedSymbol == null || BarsFromDate == null || BarsToDate == null)
            return;

        // The index is clamped into BarPeriods. An index of 12 becomes 8, which is period 9 (MN);
        // -1 becomes 0, which is period 1 (M1).
        var period = BarPeriods[Math.Clamp(BarPeriodIndex, 0, BarPeriods.Count - 1)].Period;
        var response = await client.MarketData.GetChartHistoryAsync(new GetChartHistoryRequest
        {
            SymbolId = SelectedSymbol.SymbolId,
            Period = period,
            From = BarsFromDate.Value.UtcDateTime,
            To = BarsToDate.Value.UtcDateTime
        });

        // Bars are cleared even when the request fails, and results are sorted by open time before
        // they are listed.
        Bars.Clear();
        if (response.Success && response.Data != null)
        {
            foreach (var bar in response.Data.OrderBy(b => b.OpenTime))
                Bars.Add(bar);
        }
        // Success shows the count, e.g. "42 bars"; failure shows the server message, or "No bars"
        // when there is none.
        StatusText = response.Success ? $"{Bars.Count} bars" : response.Message ?? "No bars";
    }

    /// <summary>
    /// The server keeps no tick history, so the ticks of the selected symbol are listed as they
    /// arrive while the range lasts.
    /// </summary>
    public Task LoadTicksDataAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null || SelectedSymbol == null)
            return Task.CompletedTask;

        // Detaching any earlier handler first keeps at most one live handler attached.
        StopLiveTicks();
        Ticks.Clear();
        _liveTicksSymbol = SelectedSymbol.SymbolId;
        // The range is captured now, so changing the date pickers later does not affect a capture
        // already running.
        var from = TicksFromDate;
        var to = TicksToDate;
        _tickHandler = (_, tick) =>
        {
            if (tick.SymbolId != _liveTicksSymbol)
                return;
            // Tick timestamps are read as UTC before the range check, and ticks outside the range
            // are dropped.
            var time = new DateTimeOffset(DateTime.SpecifyKind(tick.Timestamp, DateTimeKind.Utc));
            if ((from != null && time < from) || (to != null && time > to))
                return;
            // Ticks are posted to the UI thread, which owns the collection; inserting at index 0
            // keeps the newest tick on top.
            Dispatcher.UIThread.Post(() => Ticks.Insert(0, tick));
        };
        client.MarketData.TickReceived += _tickHandler;
        client.MarketData.SubscribeToSymbol(_liveTicksSymbol);
        StatusText = $"Receiving ticks of {SelectedSymbol.Name}";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only detaches the handler; rows already in Ticks stay.
    /// </summary>
    public void StopLiveTicks()
    {
        var client = BriveTraClientService.Instance.Client;
        if (_tickHandler != null && client != null)
            client.MarketData.TickReceived -= _tickHandler;
        _tickHandler = null;
    }
}
