/*
 * Sets up Market Watch's symbol view: code-built templates, a details panel, saved column choices
 * and a live ticks chart. The details panel copies one MarketSymbol's prices into the details view
 * model and follows that row's changes and the grid's selection. Column choices are written as a
 * JSON list of keys each time the view model reports a change, and read back into the column
 * options. The ticks chart is set up once, follows the active chart's symbol, and buffers ticks
 * from TickChannelService under a lock. Redraws are posted to the UI thread so that a burst of
 * ticks leads to one redraw.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// The constructor and the members the other pieces of SymbolsView call: details panel, saved
/// column settings, ticks chart set-up and its tick feed.
/// </summary>
public partial class SymbolsView : UserControl
{
    /// <summary>
    /// Bid and ask price tags for the right edge of the ticks chart; they are created once by
    /// InitializeTicksChart and added to TicksPriceLabelsCanvas.
    /// </summary>
    private Border? _ticksBidLabelBorder;
    private Border? _ticksAskLabelBorder;
    private TextBlock? _ticksBidLabelText;
    private TextBlock? _ticksAskLabelText;
    /// <summary>
    /// Makes sure the ColumnsChanged handler is attached at most once and is removed only when it
    /// was attached.
    /// </summary>
    private bool _columnChangesSubscribed;
    /// <summary>
    /// Set once the selection listener is on _viewModel; that listener is not removed here, so the
    /// flag keeps RefreshDetailsPanel from adding a second one.
    /// </summary>
    private bool _detailsSelectionSubscribed;
    /// <summary>
    /// The row the details panel copies from; its PropertyChanged handler moves whenever a
    /// different row becomes the source.
    /// </summary>
    private MarketSymbol? _detailsSymbol;

    public SymbolsView()
    {
        InitializeComponent();

        // The code-form templates: the symbol cell of the grid's first column and the one-click
        // trading card of each symbol on the Trading tab.
        if (SymbolsDataGrid.Columns.FirstOrDefault() is DataGridTemplateColumn symbolColumn)
            symbolColumn.CellTemplate = new FuncDataTemplate<MarketSymbol>((_, _) => BuildSymbolCellContent());
        // The cards and their panel are built by methods, not markup; the cast requires
        // BuildSpacedPanel to return a Panel.
        TradingCardsList.ItemTemplate = new FuncDataTemplate<MarketSymbol>((_, _) => BuildTradingCard());
        TradingCardsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildSpacedPanel());

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Can be raised off the UI thread: the update runs at once on the UI thread, is otherwise
    /// posted there, and is skipped while the panel is hidden.
    /// </summary>
    private void OnDetailsViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        void Update()
        {
            if (_detailsViewModel != null && DetailsPanel is { IsVisible: true })
                UpdateDetailsPanel();
        }

        if (Dispatcher.UIThread.CheckAccess())
            Update();
        else
            Dispatcher.UIThread.Post(Update);
    }

    /// <summary>
    /// The details panel shows the symbol selected in Market Watch (else the first row) through
    /// DetailsViewModel, which follows that row's quotes while the panel is open.
    /// </summary>
    private void RefreshDetailsPanel()
    {
        if (_detailsViewModel == null || DetailsPanel == null || !DetailsPanel.IsVisible)
            return;

        // Attached on the first refresh that has a view model; any later selection change re-runs
        // this method on the UI thread.
        if (_viewModel != null && !_detailsSelectionSubscribed)
        {
            _viewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SymbolsViewModel.CurrentSelectedSymbol))
                    Dispatcher.UIThread.Post(RefreshDetailsPanel);
            };
            _detailsSelectionSubscribed = true;
        }

        var symbol = _viewModel?.CurrentSelectedSymbol ?? _viewModel?.Symbols.FirstOrDefault();
        // The old row's handler is removed and the new one's added only when the source row
        // changes, so repeated refreshes never stack handlers.
        if (!ReferenceEquals(symbol, _detailsSymbol))
        {
            if (_detailsSymbol != null)
                _detailsSymbol.PropertyChanged -= OnDetailsSymbolPropertyChanged;
            _detailsSymbol = symbol;
            if (_detailsSymbol != null)
                _detailsSymbol.PropertyChanged += OnDetailsSymbolPropertyChanged;
        }

        // The copy comes first so that UpdateDetailsPanel works from the current symbol's values.
        CopyDetailsSymbol();
        UpdateDetailsPanel();
    }

    /// <summary>
    /// Row changes can come from a quote thread, so the copy is posted to the UI thread, and only
    /// while the panel is shown.
    /// </summary>
    private void OnDetailsSymbolPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DetailsPanel is { IsVisible: true })
            Dispatcher.UIThread.Post(CopyDetailsSymbol);
    }

    private void CopyDetailsSymbol()
    {
        var s = _detailsSymbol;
        var d = _detailsViewModel;
        if (s == null || d == null)
            return;

        d.SymbolHeaderText = s.Symbol ?? string.Empty;
        // The day's high and low the ticks carry are bid prices; the ask side is them plus the
        // current spread.
        d.BidPrice = s.Bid;
        // A missing High or Low counts as 0. For example, High 1.1050 with Spread 0.0002 gives
        // BidHigh 1.1050 and AskHigh 1.1052.
        d.BidHigh = s.High ?? 0;
        d.BidLow = s.Low ?? 0;
        d.AskPrice = s.Ask;
        d.AskHigh = (s.High ?? 0) + s.Spread;
        d.AskLow = (s.Low ?? 0) + s.Spread;
        d.DailyChangePercent = s.DailyChange;
    }

    #region Column settings

    /// <summary>
    /// The file sits in the folder of the Market Watch state file; the ! requires that path to have
    /// a directory part.
    /// </summary>
    private static string GetColumnSettingsFilePath() => Path.Combine(
        Path.GetDirectoryName(SymbolsViewModel.GetMarketWatchStateFilePath())!, "market-watch-columns.json");

    /// <summary>
    /// Reads the shown columns saved by <see cref="SaveColumnSettingsAsync"/>; without a file the
    /// view model's defaults stay.
    /// </summary>
    private async void RestoreColumnSettingsAsync()
    {
        // Each option is checked only if its key is in the saved list, so keys absent from the
        // file end up unchecked and unknown saved keys are ignored; a read or parse error is
        // swallowed and leaves the columns as they were.
        try
        {
            var path = GetColumnSettingsFilePath();
            if (_viewModel == null || !File.Exists(path))
                return;

            var json = await File.ReadAllTextAsync(path);
            var shown = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json);
            // _viewModel is tested again after the await, before the loop uses it.
            if (shown == null || _viewModel == null)
                return;

            foreach (var option in _viewModel.ColumnOptions)
                option.IsChecked = shown.Contains(option.Key.ToString());
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes the keys of the checked options as a JSON string array, the form
    /// RestoreColumnSettingsAsync reads; as async void with a catch-all, a failed write ends
    /// silently.
    /// </summary>
    private async void SaveColumnSettingsAsync()
    {
        try
        {
            if (_viewModel == null)
                return;

            var path = GetColumnSettingsFilePath();
            // Creates the folder if it is missing, so the first save can write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var shown = _viewModel.ColumnOptions.Where(o => o.IsChecked).Select(o => o.Key.ToString()).ToList();
            await File.WriteAllTextAsync(path, Newtonsoft.Json.JsonConvert.SerializeObject(shown));
        }
        catch (Exception) { }
    }

    private void OnColumnSettingsChanged() => SaveColumnSettingsAsync();

    /// <summary>
    /// Subscribe and unsubscribe are paired through _columnChangesSubscribed, so a second call to
    /// either one has no effect.
    /// </summary>
    private void SubscribeToColumnChanges()
    {
        if (_viewModel == null || _columnChangesSubscribed)
            return;
        _viewModel.ColumnsChanged += OnColumnSettingsChanged;
        _columnChangesSubscribed = true;
    }

    private void UnsubscribeFromColumnChanges()
    {
        if (_viewModel == null || !_columnChangesSubscribed)
            return;
        _viewModel.ColumnsChanged -= OnColumnSettingsChanged;
        _columnChangesSubscribed = false;
    }

    #endregion

    #region Ticks chart set-up

    /// <summary>
    /// Prepares the plot once per visit of the Ticks tab: theme, axes on the right and bottom,
    /// pointer tracking and the bid/ask price labels on the right edge.
    /// </summary>
    private void InitializeTicksChart()
    {
        // Runs only while _ticksChartInitialized is false; the plot settings are changed under
        // plt.Sync, the lock ScottPlot holds while rendering.
        if (TicksChartPlot == null || _ticksChartInitialized)
            return;

        var plt = TicksChartPlot.Plot;
        lock (plt.Sync)
        {
            plt.Axes.Left.IsVisible = false;
            plt.Axes.Right.IsVisible = true;
            plt.Grid.IsVisible = _ticksShowGrids;
            // ApplyTicksChartTheme sets the same axis and grid values itself, so it also works
            // when called on its own.
            ApplyTicksChartTheme();
        }

        TicksChartPlot.PointerMoved += TicksChart_PointerMoved;
        TicksChartPlot.PointerExited += TicksChart_PointerExited;
        plt.RenderManager.RenderFinished += TicksChart_RenderFinished;

        // The labels are created only once and reused on any later initialization; bid is blue and
        // ask is orange-red.
        if (TicksPriceLabelsCanvas != null && _ticksBidLabelBorder == null)
        {
            (_ticksBidLabelBorder, _ticksBidLabelText) = CreateTicksPriceLabel(Avalonia.Media.Color.FromRgb(0x1E, 0x90, 0xFF));
            (_ticksAskLabelBorder, _ticksAskLabelText) = CreateTicksPriceLabel(Avalonia.Media.Color.FromRgb(0xFF, 0x45, 0x00));
            TicksPriceLabelsCanvas.Children.Add(_ticksBidLabelBorder);
            TicksPriceLabelsCanvas.Children.Add(_ticksAskLabelBorder);
        }

        // Added once; they pick the tick symbol again when the active chart window or chart tab
        // changes.
        if (!_ticksActiveWindowSubscribed)
        {
            MdiChartService.Instance.ActiveWindowChanged += OnActiveChartWindowChanged;
            ChartTabService.Instance.OnActiveTabChanged += OnActiveChartTabChanged;
            _ticksActiveWindowSubscribed = true;
        }

        _ticksChartInitialized = true;
    }

    /// <summary>
    /// Labels start hidden and take no pointer input, so pointer events on the plot are not stopped
    /// by them.
    /// </summary>
    private static (Border, TextBlock) CreateTicksPriceLabel(Avalonia.Media.Color background)
    {
        var text = new TextBlock { FontSize = 9, Foreground = Brushes.White };
        var border = new Border
        {
            Background = new SolidColorBrush(background),
            Padding = new Thickness(2, 0),
            Child = text,
            IsVisible = false,
            IsHitTestVisible = false
        };
        return (border, text);
    }

    private void ApplyTicksChartTheme()
    {
        if (TicksChartPlot == null)
            return;

        var plt = TicksChartPlot.Plot;
        var isDark = ThemeService.Instance.IsDarkMode;
        // Dark mode uses a #1E1E1E background with light grey text, light mode white with
        // near-black text; grid lines are the text colour at 15% alpha.
        var background = isDark ? ScottPlot.Color.FromHex("#1E1E1E") : ScottPlot.Colors.White;
        var foreground = isDark ? ScottPlot.Color.FromHex("#D0D0D0") : ScottPlot.Color.FromHex("#202020");
        plt.FigureBackground.Color = background;
        plt.DataBackground.Color = background;
        plt.Axes.Color(foreground);
        plt.Grid.MajorLineColor = foreground.WithAlpha(0.15);
        plt.Axes.Left.IsVisible = false;
        plt.Axes.Right.IsVisible = true;
        plt.Grid.IsVisible = _ticksShowGrids;
    }

    /// <summary>
    /// The tick chart follows the active chart's symbol, else the symbol selected in Market
    /// Watch, else the first listed one; each applied tick of that symbol is appended.
    /// </summary>
    private void SubscribeToTicksForCurrentSymbol()
    {
        // Priority: the active chart's symbol, then the Market Watch selection, then the first
        // listed row; with none of these the current subscription stays.
        var symbol = MdiChartService.Instance.GetActiveChartSymbolInfo()?.SymbolName;
        if (string.IsNullOrEmpty(symbol))
            symbol = (_viewModel?.CurrentSelectedSymbol ?? _viewModel?.Symbols.FirstOrDefault())?.Symbol;
        if (string.IsNullOrEmpty(symbol))
            return;

        // Already subscribed to this same symbol: nothing to change.
        if (_ticksUnsubscribe != null && string.Equals(symbol, _ticksCurrentSymbol, StringComparison.Ordinal))
            return;

        // The old handler is removed before a new one is added, so only one OnTicksTick stays on
        // TickPublished; the buffers are cleared only when the symbol really changes.
        _ticksUnsubscribe?.Invoke();
        if (!string.Equals(symbol, _ticksCurrentSymbol, StringComparison.Ordinal))
        {
            lock (_ticksDataLock)
            {
                _ticksTimes.Clear();
                _ticksBidPrices.Clear();
                _ticksAskPrices.Clear();
            }
        }
        _ticksCurrentSymbol = symbol;

        var row = _viewModel?.Symbols.FirstOrDefault(s => string.Equals(s.Symbol, symbol, StringComparison.Ordinal));
        // An unknown row or Digits of 0 falls back to 5; for example, 3 digits gives the format
        // "F3".
        _ticksSymbolDigits = row?.Digits > 0 ? row.Digits : 5;
        _ticksPriceFormat = "F" + _ticksSymbolDigits;
        // Seeds the buffers with the row's current quote, so the chart has a point before the next
        // tick.
        if (row != null && row.Bid > 0 && row.Ask > 0)
            OnTicksTick(symbol, row.Bid, row.Ask);

        // The delegate is kept in a local so that the unsubscribe lambda removes this same
        // instance.
        Action<string, double, double> handler = OnTicksTick;
        TickChannelService.Instance.TickPublished += handler;
        _ticksUnsubscribe = () => TickChannelService.Instance.TickPublished -= handler;
    }

    private void OnTicksTick(string symbolName, double bid, double ask)
    {
        // Every published tick arrives here; ticks for other symbols are dropped.
        if (!string.Equals(symbolName, _ticksCurrentSymbol, StringComparison.Ordinal))
            return;

        lock (_ticksDataLock)
        {
            _ticksTimes.Add(DateTime.Now);
            _ticksBidPrices.Add(bid);
            _ticksAskPrices.Add(ask);
            // The three lists grow and shrink together, so they keep the same length, at most
            // TicksMaxBufferSize, with the oldest point dropped first.
            if (_ticksTimes.Count > TicksMaxBufferSize)
            {
                _ticksTimes.RemoveAt(0);
                _ticksBidPrices.RemoveAt(0);
                _ticksAskPrices.RemoveAt(0);
            }
        }
        _ticksCurrentBid = bid;
        _ticksCurrentAsk = ask;

        // Bursts of ticks lead to one redraw.
        if (Interlocked.Exchange(ref _ticksRefreshQueued, 1) == 1)
            return;
        // The flag is cleared on the UI thread before redrawing, so a tick arriving during the
        // redraw queues exactly one more redraw.
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _ticksRefreshQueued, 0);
            if (TicksPanel is { IsVisible: true })
                RefreshTicksChart();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Posted so the resubscription runs on the UI thread, and only while the ticks panel is shown.
    /// </summary>
    private void OnActiveChartWindowChanged(object? sender, MdiWindow? window)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (TicksPanel is { IsVisible: true })
                SubscribeToTicksForCurrentSymbol();
        });
    }

    /// <summary>
    /// A tab change is handled like a window change; the symbol is read again from the active
    /// chart.
    /// </summary>
    private void OnActiveChartTabChanged(object? sender, ChartTabViewModel? tab) => OnActiveChartWindowChanged(sender, null);

    #endregion

    /// <summary>
    /// Takes away what a symbol drag left on screen: the chart area's tab drop indicator and the
    /// grid's drag cursor.
    /// </summary>
    private void CleanupDragPreview()
    {
        // Every MdiHost in the window hides its indicator, because the drag may have passed over
        // any of them.
        if (this.GetVisualRoot() is Visual root)
        {
            foreach (var host in root.GetVisualDescendants().OfType<MdiHost>())
                host.HideTabDragIndicator();
        }
        if (SymbolsDataGrid != null)
            SymbolsDataGrid.Cursor = Cursor.Default;
    }
}
