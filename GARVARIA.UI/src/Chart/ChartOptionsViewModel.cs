/*
 * Backs a chart properties dialog. LoadFromChart reads the series type, behaviour flags, visible
 * price range, a short candle preview and the theme colours from a StockChart and its view model.
 * ApplyToChart writes the edited values back and builds a new ChartTheme from the colour fields
 * plus the sizing settings of the scheme chosen by SelectedSchemeIndex. ToState and MergeFromState
 * convert to and from ChartOptionsState, storing colours as hex strings. The shared
 * _suppressSchemeChange flag keeps two colour paths from firing each other: choosing a scheme
 * index overwrites the colour fields, and a hand-edited colour moves the index to the trailing
 * "Custom" entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart;

public partial class ChartOptionsViewModel : ObservableObject
{
    /// <summary>
    /// Stays null until LoadFromChart finds candles, then holds at most the last 40 of them. If a
    /// later load finds no candles, the previous preview is kept.
    /// </summary>
    public IReadOnlyList<Candle> PreviewCandles { get; private set; } = null;
    /// <summary>
    /// Number of decimal places the preview uses; LoadFromChart replaces the default of 5 with
    /// chart.PriceDigits.
    /// </summary>
    public int    PreviewDigits { get; private set; } = 5;
    /// <summary>
    /// Each [ObservableProperty] field produces a PascalCase property (for example
    /// _chartOnForeground becomes ChartOnForeground) that raises PropertyChanged and calls the
    /// matching partial On…Changed hook only when the value actually changes.
    /// </summary>
    [ObservableProperty] private bool _chartOnForeground;
    [ObservableProperty] private bool _chartAutoScroll = true;
    [ObservableProperty] private bool _chartShift = true;
    /// <summary>
    /// The fixed price range defaults to 0..1. ApplyToChart uses it only when ScaleFix is set and
    /// the maximum is strictly above the minimum.
    /// </summary>
    [ObservableProperty] private double _fixedMinimum = 0;
    [ObservableProperty] private double _fixedMaximum = 1.0;
    /// <summary>
    /// LoadFromChart, MergeFromState and ResetToDefaults set these five type flags together.
    /// ApplyToChart tests them in the order HeikinAshi, Candlesticks, Bar, Line, Area, so the first
    /// true flag wins, and if all are false the chart's type is left as it was.
    /// </summary>
    [ObservableProperty] private bool _isAreaChart;
    [ObservableProperty] private bool _isBarChart;
    [ObservableProperty] private bool _isCandlesticks = true;
    [ObservableProperty] private bool _isHeikinAshi;
    [ObservableProperty] private bool _isLineChart;
    /// <summary>
    /// Used as the fixed bar spacing only when ScalePointsPerBar is set and the value is above
    /// zero.
    /// </summary>
    [ObservableProperty] private double _pointsPerBar = 1.0;
    [ObservableProperty] private bool _scaleFix = false;
    [ObservableProperty] private bool _scaleFixOneToOne;
    [ObservableProperty] private bool _scalePointsPerBar;

    /// <summary>
    /// Values 0 to 7 pick the built-in themes in the same order as ColorSchemes, and 8 is "Custom".
    /// Outside a suppressed block, changing it copies that theme's colours into the fields below.
    /// </summary>
    [ObservableProperty] private int _selectedSchemeIndex;
    [ObservableProperty] private bool _showAskPriceLine = true;
    [ObservableProperty] private bool _showBidPriceLine = true;
    [ObservableProperty] private bool _showGrid;
    [ObservableProperty] private bool _showLastPriceLine;
    [ObservableProperty] private bool _showObjectDescriptions;
    [ObservableProperty] private bool _showOHLC;
    [ObservableProperty] private bool _showPeriodSeparators;
    [ObservableProperty] private bool _showQuickTradingButtons;
    [ObservableProperty] private bool _showRealVolumes;
    [ObservableProperty] private bool _showTicker = true;
    [ObservableProperty] private bool _showTickVolumes;
    [ObservableProperty] private bool _showTradeHistory = true;
    [ObservableProperty] private bool _showTradeLevels = true;
    [ObservableProperty] private string _windowTitle = "Properties of Chart";

    /// <summary>
    /// Start-up colours, replaced by LoadFromChart or a scheme. Each colour that has an On…Changed
    /// handler further down moves the scheme selection to Custom when it is edited by hand.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Color _askPriceLineColor        = Avalonia.Media.Color.Parse("#FF0000");
    [ObservableProperty] private Avalonia.Media.Color _backgroundColor          = Avalonia.Media.Color.Parse("#000000");
    [ObservableProperty] private Avalonia.Media.Color _barDownColor             = Avalonia.Media.Color.Parse("#00FF00");
    [ObservableProperty] private Avalonia.Media.Color _barUpColor               = Avalonia.Media.Color.Parse("#00FF00");
    [ObservableProperty] private Avalonia.Media.Color _bearCandleColor          = Avalonia.Media.Color.Parse("#FFFFFF");
    [ObservableProperty] private Avalonia.Media.Color _bidPriceLineColor        = Avalonia.Media.Color.Parse("#778899");
    [ObservableProperty] private Avalonia.Media.Color _bullCandleColor          = Avalonia.Media.Color.Parse("#000000");
    [ObservableProperty] private Avalonia.Media.Color _crosshairColor           = Avalonia.Media.Color.Parse("#FFFFFF");
    [ObservableProperty] private Avalonia.Media.Color _crosshairLabelBackground = Avalonia.Media.Color.Parse("#333333");
    [ObservableProperty] private Avalonia.Media.Color _foregroundColor          = Avalonia.Media.Color.Parse("#FFFFFF");
    [ObservableProperty] private Avalonia.Media.Color _gridColor                = Avalonia.Media.Color.Parse("#1A1A1A");
    [ObservableProperty] private Avalonia.Media.Color _lastPriceLineColor       = Avalonia.Media.Color.Parse("#00C000");
    [ObservableProperty] private Avalonia.Media.Color _lineChartColor           = Avalonia.Media.Color.Parse("#00FF00");
    [ObservableProperty] private Avalonia.Media.Color _scaleLineColor           = Avalonia.Media.Color.Parse("#333333");
    [ObservableProperty] private Avalonia.Media.Color _stopLevelsColor          = Avalonia.Media.Color.Parse("#FF0000");
    [ObservableProperty] private Avalonia.Media.Color _volumesColor             = Avalonia.Media.Color.Parse("#32CD32");
    [ObservableProperty] private Avalonia.Media.Color _wickColor                = Avalonia.Media.Color.Parse("#00FF00");

    // ── Color scheme ──────────────────────────────────────────────────────
    private bool _suppressSchemeChange;
    public bool DialogResult { get; set; }

    /// <summary>
    /// Hand-written property over the same field as the generated VolumesColor. SetProperty raises
    /// the change notice under the name VolumesBColor and does not run OnVolumesColorChanged, so
    /// setting the colour through this property never triggers AutoSwitchToCustom.
    /// </summary>
    public Avalonia.Media.Color VolumesBColor
    {
        get => _volumesColor;
        set => SetProperty(ref _volumesColor, value);
    }

    // ═══════════════════════════════════════════════════════════════════
    // LOAD — read the options from the chart
    // ═══════════════════════════════════════════════════════════════════
    public void LoadFromChart(StockChart chart, StockChartViewModel chartVm)
    {
        // Window title
        var sym   = chart.Symbol   ?? chartVm?.Symbol ?? "Chart";
        // The symbol comes from the chart first, but the interval comes from the view model first.
        // Both fall back so the title always gets a string, for example "Chart" when neither side
        // has a symbol.
        var raw   = chartVm?.Interval ?? chart.Interval ?? "";

        // Turns the raw interval into minutes (for example "4h" gives 240). If the registry knows
        // that length, its label replaces the raw text; otherwise, or when parsing returns 0, the
        // raw string is shown as it is.
        var period = ParseIntervalMinutes(raw);
        string ivLabel = raw;
        if (period > 0) {
            int mins = period;
            var p = GARVARIA.UI.StockModels.TimeframeRegistry.GetPeriodFromMinutes(mins);
            if (p > 0) ivLabel = GARVARIA.UI.StockModels.TimeframeRegistry.GetLabel(p);
        }
        WindowTitle = $"Properties of {sym},{ivLabel}";

        // Chart type
        var isHa    = chart.PriceStyle == GARVARIA.UI.Chart.Models.PriceStyle.HeikinAshi;
        // Heikin Ashi is stored as a PriceStyle, not a SeriesType, so Candlesticks is true only
        // for a candle series without that style. The Bar, Line and Area flags are read from
        // SeriesType alone.
        IsHeikinAshi   = isHa;
        IsCandlesticks = !isHa && chart.SeriesType == SeriesType.Candle;
        IsBarChart     = chart.SeriesType == SeriesType.Bar;
        IsLineChart    = chart.SeriesType == SeriesType.Line;
        IsAreaChart    = chart.SeriesType == SeriesType.Area;

        // Chart behaviour
        ChartShift      = chart.IsChartShiftEnabled;
        ChartAutoScroll = chart.IsAutoScrollEnabled;
        ScaleFix        = chart.IsManualYScale;
        // Copies the visible price range into the fixed bounds only when it is a real, non-empty
        // range. It is rounded to the chart's digits, so 1.234567 with 5 digits becomes 1.23457.
        // Otherwise the earlier bounds stay, which are 0 and 1 on a first load.
        var (yLow, yHigh) = chart.GetVisibleYRange();
        if (yHigh > yLow && !double.IsNaN(yLow) && !double.IsNaN(yHigh))
        {
            FixedMinimum = Math.Round(yLow,  chart.PriceDigits);
            FixedMaximum = Math.Round(yHigh, chart.PriceDigits);
        }
        // Populate the scaled mini-chart preview
        // Take the last 40 candles
        try
        {
            // Takes the last min(40, count) candles. With 25 candles Skip(0) keeps all of them;
            // with 100 candles Skip(60) keeps the final 40. ToList makes a separate list for the
            // preview, and any exception while reading clears the preview to null.
            PreviewDigits = chart.PriceDigits;
            if (chart.Candles != null && chart.Candles.Count > 0)
            {
                int take = Math.Min(40, chart.Candles.Count);
                PreviewCandles = chart.Candles.Skip(chart.Candles.Count - take).ToList();
            }
        }
        catch { PreviewCandles = null; }

        // Display
        ShowTicker              = true;
        ShowOHLC                = true;
        ShowQuickTradingButtons = true;
        ShowGrid                = chart.ShowGrid;
        ShowTickVolumes         = chart.ShowTickVolumes;
        ShowTradeLevels         = chart.ShowPositionLines;
        ShowTradeHistory        = chart.ShowTradeHistory;
        ShowBidPriceLine        = true;
        ShowAskPriceLine        = true;
        ShowLastPriceLine       = false;
        ShowPeriodSeparators    = false;
        ShowRealVolumes         = false;
        ShowObjectDescriptions  = false;

        // Color scheme — suppress auto-switch while we read individual colors
        _suppressSchemeChange = true;
        // The flag was raised just above so each colour assignment skips AutoSwitchToCustom. A
        // chart without a theme is read as ChartTheme.Dark.
        var theme = chart.ChartTheme ?? GARVARIA.UI.Chart.Models.ChartTheme.Dark;
        BackgroundColor = theme.BackgroundColor;
        ForegroundColor = theme.ScaleTextColor;
        GridColor       = theme.GridColor;
        BarUpColor      = theme.BullishColor;
        BarDownColor    = theme.BearishColor;
        BullCandleColor = theme.BullishFillColor;
        BearCandleColor = theme.BearishFillColor;
        WickColor       = theme.WickColor;
        LineChartColor  = theme.BullishColor;
        // The volumes, ask, last-price and stop colours are fixed values, not theme values. The
        // bid line reuses ScaleLineColor and the line chart reuses BullishColor.
        VolumesBColor   = Avalonia.Media.Color.Parse("#32CD32");
        ScaleLineColor          = theme.ScaleLineColor;
        CrosshairColor          = theme.CrosshairColor;
        CrosshairLabelBackground= theme.CrosshairLabelBackground;
        BidPriceLineColor       = theme.ScaleLineColor;
        AskPriceLineColor       = Avalonia.Media.Color.Parse("#FF0000");
        LastPriceLineColor      = Avalonia.Media.Color.Parse("#00C000");
        StopLevelsColor         = Avalonia.Media.Color.Parse("#FF0000");
        _suppressSchemeChange   = false;
        // Runs after the flag is lowered because it raises the flag itself. It chooses the
        // matching scheme index without letting ApplyColorScheme overwrite the colours just
        // loaded.
        DetectColorScheme(theme);
    }

    // ═══════════════════════════════════════════════════════════════════
    // APPLY TO CHART
    // ═══════════════════════════════════════════════════════════════════
    public void ApplyToChart(StockChart chart, StockChartViewModel chartVm)
    {
        // ── Chart type --
        if (IsHeikinAshi) { chart.SeriesType = SeriesType.Candle; chart.PriceStyle = GARVARIA.UI.Chart.Models.PriceStyle.HeikinAshi; }
        else if (IsCandlesticks) { chart.SeriesType = SeriesType.Candle; chart.PriceStyle = GARVARIA.UI.Chart.Models.PriceStyle.Standard; }
        else if (IsBarChart)     { chart.SeriesType = SeriesType.Bar;    chart.PriceStyle = GARVARIA.UI.Chart.Models.PriceStyle.Standard; }
        else if (IsLineChart)    { chart.SeriesType = SeriesType.Line;   chart.PriceStyle = GARVARIA.UI.Chart.Models.PriceStyle.Standard; }
        else if (IsAreaChart)    { chart.SeriesType = SeriesType.Area;   chart.PriceStyle = GARVARIA.UI.Chart.Models.PriceStyle.Standard; }

        // ── Behaviour ─────────────────────────────────────────────────
        chart.IsChartShiftEnabled = ChartShift;
        // Behaviour flags are copied straight across.
        chart.IsAutoScrollEnabled = ChartAutoScroll;
        // Foreground places the chart at ZIndex 10, otherwise 0. A fixed Y range is applied only
        // for a valid min/max pair, and passing two nulls clears it. For bar spacing,
        // points-per-bar takes priority over 1:1, and when neither is chosen the current spacing
        // is left unchanged.
        chart.ZIndex = ChartOnForeground ? 10 : 0;

        // Price scale
        if (ScaleFix && FixedMaximum > FixedMinimum)
            chart.SetFixedYRange(FixedMinimum, FixedMaximum);
        else
            chart.SetFixedYRange(null, null);

        // Bar scale
        if (ScalePointsPerBar && PointsPerBar > 0)
            chart.SetFixedBarSpacing(PointsPerBar);
        else if (ScaleFixOneToOne)
            chart.SetFixedBarSpacing(1.0);
        // Display
        chart.ShowGrid = ShowGrid;
        // Tick volumes and trade levels can only be flipped through toggle methods, so each is
        // toggled only when the chart's state differs from the dialog's.
        if (chart.ShowTickVolumes != ShowTickVolumes)
            chart.ToggleTickVolumes();
        if (chart.ShowPositionLines != ShowTradeLevels)
            chart.ToggleTradeLevels();
        // Trade history is only cleared when the option is switched off. Switching it on does
        // nothing here, and chart.ShowTradeHistory is not assigned.
        if (!ShowTradeHistory && chart.ShowTradeHistory)
            chart.ClearTradeHistory();
        // Colors
        var baseScheme = SelectedSchemeIndex switch
        {
            0 => GARVARIA.UI.Chart.Models.ChartTheme.Dark,
            1 => GARVARIA.UI.Chart.Models.ChartTheme.Modern,
            2 => GARVARIA.UI.Chart.Models.ChartTheme.Classic,
            3 => GARVARIA.UI.Chart.Models.ChartTheme.Hollow,
            4 => GARVARIA.UI.Chart.Models.ChartTheme.Light,
            5 => GARVARIA.UI.Chart.Models.ChartTheme.MidnightBlue,
            6 => GARVARIA.UI.Chart.Models.ChartTheme.SolarizedDark,
            7 => GARVARIA.UI.Chart.Models.ChartTheme.Arctic,
            _ => GARVARIA.UI.Chart.Models.ChartTheme.Dark
        };

        // Colours come from the dialog fields, while font, candle, wick and scale sizes come from
        // the base scheme; index 8 (Custom) and any unknown index fall back to Dark for those
        // sizes. The line chart, volumes, price line and stop level colours are not part of this
        // initializer, so they are not passed to the chart.
        var newTheme = new GARVARIA.UI.Chart.Models.ChartTheme
        {
            BackgroundColor          = BackgroundColor,
            GridColor                = GridColor,
            BullishColor             = BarUpColor,
            BearishColor             = BarDownColor,
            BullishFillColor         = BullCandleColor,
            BearishFillColor         = BearCandleColor,
            WickColor                = WickColor,
            ScaleTextColor           = ForegroundColor,
            ScaleLineColor           = ScaleLineColor,
            CrosshairColor           = CrosshairColor,
            CrosshairLabelBackground = CrosshairLabelBackground,
            FontSize                        = baseScheme.FontSize,
            FontFamily                      = baseScheme.FontFamily,
            CandleWidth                     = baseScheme.CandleWidth,
            CandleSpacing                   = baseScheme.CandleSpacing,
            WickWidth                       = baseScheme.WickWidth,
            YScaleWidth                     = baseScheme.YScaleWidth,
            XScaleHeight                    = baseScheme.XScaleHeight,
        };

        // The same theme instance goes to both the chart and its view model (when one is given),
        // and InvalidateVisual then asks for a redraw with it.
        chart.ChartTheme = newTheme;
        if (chartVm != null) chartVm.Theme = newTheme;
        chart.InvalidateVisual();
    }

    // ═══════════════════════════════════════════════════════════════════
    // COLOR SCHEME
    // ═══════════════════════════════════════════════════════════════════

    public List<string> ColorSchemes { get; } = new()
    {
        "Dark (Default)",
        "Modern (TradingView)",
        "Classic (Green/White)",
        "Hollow Candles",
        "Light",
        "Midnight Blue",
        "Solarized Dark",
        "Arctic (Nord)",
        "Custom"
    };

    // Auto-switch to "Custom" row when user changes any color
    // manually without selecting a palette
    private void AutoSwitchToCustom()
    {
        // Skip while colors are being loaded programmatically
        if (_suppressSchemeChange) return;
        // The last entry is Custom: with 9 entries its index is 8. The flag is raised around the
        // assignment so OnSelectedSchemeIndexChanged returns early instead of reloading colours.
        int customIndex = ColorSchemes.Count - 1;
        if (SelectedSchemeIndex != customIndex)
        {
            _suppressSchemeChange = true;
            SelectedSchemeIndex   = customIndex;
            _suppressSchemeChange = false;
        }
    }

    // ── Color change handlers ────────────────────────────────────────
    partial void OnAskPriceLineColorChanged(Avalonia.Media.Color value)
    {
        // Each generated colour hook below runs after the value has changed and only forwards to
        // AutoSwitchToCustom, which does nothing while a bulk load holds the suppression flag.
        AutoSwitchToCustom();
    }

    partial void OnBackgroundColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnBarDownColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnBarUpColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnBearCandleColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnBidPriceLineColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnBullCandleColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnForegroundColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnGridColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnLastPriceLineColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnLineChartColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnSelectedSchemeIndexChanged(int value)
    {
        // Ignored during programmatic loads so that setting the index there keeps the colours
        // already written. Otherwise the chosen scheme's colours are copied in, and index 8 falls
        // to the default branch and leaves the colours unchanged.
        if (_suppressSchemeChange) return;
        ApplyColorScheme(value);
    }

    partial void OnStopLevelsColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    partial void OnVolumesColorChanged(Avalonia.Media.Color value)
    {
        AutoSwitchToCustom();
    }

    private void LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme t)
    {
        // Raises the flag so that each of these assignments does not push the index back to
        // Custom. The finally block lowers it even if an assignment throws. The ask, last-price
        // and stop colours here are fixed values, not theme values, and the volumes colour follows
        // BullishColor.
        _suppressSchemeChange = true;
        try
        {
            BackgroundColor          = t.BackgroundColor;
            ForegroundColor          = t.ScaleTextColor;
            GridColor                = t.GridColor;
            BarUpColor               = t.BullishColor;
            BarDownColor             = t.BearishColor;
            BullCandleColor          = t.BullishFillColor;
            BearCandleColor          = t.BearishFillColor;
            WickColor                = t.WickColor;
            LineChartColor           = t.BullishColor;
            ScaleLineColor           = t.ScaleLineColor;
            CrosshairColor           = t.CrosshairColor;
            CrosshairLabelBackground = t.CrosshairLabelBackground;
            BidPriceLineColor        = t.ScaleLineColor;
            AskPriceLineColor        = Avalonia.Media.Color.Parse("#EF5350");
            LastPriceLineColor       = Avalonia.Media.Color.Parse("#FFB300");
            StopLevelsColor          = Avalonia.Media.Color.Parse("#F44336");
            VolumesBColor            = t.BullishColor;
        }
        finally { _suppressSchemeChange = false; }
    }
    /// <summary>
    /// This mapping must stay in step with the order of ColorSchemes, the switch in ApplyToChart
    /// and the chain in DetectColorScheme, so a new scheme has to be added in all four places.
    /// </summary>
    private void ApplyColorScheme(int index)
    {
        switch (index)
        {
            case 0: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Dark);          break;
            case 1: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Modern);        break;
            case 2: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Classic);       break;
            case 3: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Hollow);        break;
            case 4: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Light);         break;
            case 5: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.MidnightBlue);  break;
            case 6: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.SolarizedDark); break;
            case 7: LoadThemeIntoVm(GARVARIA.UI.Chart.Models.ChartTheme.Arctic);        break;
            default: break;
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    // CHART STATE
    // Serialise current ViewModel state into a ChartOptionsState,
    // and merge a saved ChartOptionsState back into this ViewModel.
    // ═══════════════════════════════════════════════════════════════════

    public GARVARIA.UI.Services.ChartOptionsState ToState() => new()
    {
        // Type
        ChartType = IsHeikinAshi ? "HeikinAshi"
                  : IsBarChart   ? "Bar"
                  : IsLineChart  ? "Line"
                  : IsAreaChart  ? "Area"
                  :                "Candlesticks",

        // Object state
        ChartOnForeground = ChartOnForeground,

        // Behaviour
        ChartShift      = ChartShift,
        ChartAutoScroll = ChartAutoScroll,
        ScaleFixOneToOne = ScaleFixOneToOne,
        ScaleFix        = ScaleFix,
        FixedMinimum    = FixedMinimum,
        FixedMaximum    = FixedMaximum,
        ScalePointsPerBar = ScalePointsPerBar,
        PointsPerBar    = PointsPerBar,

        // Display
        ShowTicker              = ShowTicker,
        ShowOHLC                = ShowOHLC,
        ShowQuickTradingButtons = ShowQuickTradingButtons,
        ShowBidPriceLine        = ShowBidPriceLine,
        ShowAskPriceLine        = ShowAskPriceLine,
        ShowLastPriceLine       = ShowLastPriceLine,
        ShowPeriodSeparators    = ShowPeriodSeparators,
        ShowGrid                = ShowGrid,
        ShowTickVolumes         = ShowTickVolumes,
        ShowRealVolumes         = ShowRealVolumes,
        ShowObjectDescriptions  = ShowObjectDescriptions,
        ShowTradeLevels         = ShowTradeLevels,
        ShowTradeHistory        = ShowTradeHistory,

        // Colors
        SelectedSchemeIndex      = SelectedSchemeIndex,
        BackgroundColor          = ColorToHex(BackgroundColor),
        ForegroundColor          = ColorToHex(ForegroundColor),
        GridColor                = ColorToHex(GridColor),
        BarUpColor               = ColorToHex(BarUpColor),
        BarDownColor             = ColorToHex(BarDownColor),
        BullCandleColor          = ColorToHex(BullCandleColor),
        BearCandleColor          = ColorToHex(BearCandleColor),
        WickColor                = ColorToHex(WickColor),
        LineChartColor           = ColorToHex(LineChartColor),
        VolumesColor             = ColorToHex(VolumesBColor),
        ScaleLineColor           = ColorToHex(ScaleLineColor),
        CrosshairColor           = ColorToHex(CrosshairColor),
        CrosshairLabelBackground = ColorToHex(CrosshairLabelBackground),
        BidPriceLineColor        = ColorToHex(BidPriceLineColor),
        AskPriceLineColor        = ColorToHex(AskPriceLineColor),
        LastPriceLineColor       = ColorToHex(LastPriceLineColor),
        StopLevelsColor          = ColorToHex(StopLevelsColor),
    };

    /// <summary>
    /// Reads the ChartType strings that ToState writes. An unknown string sets all five type flags
    /// to false, which makes ApplyToChart leave the series type alone.
    /// </summary>
    public void MergeFromState(GARVARIA.UI.Services.ChartOptionsState s)
    {
        // The flag stays raised for the whole merge, so colour hooks do not switch to Custom and
        // the SelectedSchemeIndex assignment at the end does not run ApplyColorScheme over the
        // merged colours.
        _suppressSchemeChange = true;
        try
        {
            // Chart type
            IsHeikinAshi    = s.ChartType == "HeikinAshi";
            IsCandlesticks  = s.ChartType == "Candlesticks";
            IsBarChart      = s.ChartType == "Bar";
            IsLineChart     = s.ChartType == "Line";
            IsAreaChart     = s.ChartType == "Area";

            ChartOnForeground = s.ChartOnForeground;

            // Behaviour
            ChartShift        = s.ChartShift;
            ChartAutoScroll   = s.ChartAutoScroll;
            ScaleFixOneToOne  = s.ScaleFixOneToOne;
            ScaleFix          = s.ScaleFix;

            // The saved bounds are restored only when a fixed scale was saved. Otherwise the
            // current bounds, for example those from LoadFromChart, are kept.
            if (s.ScaleFix)
            {
                FixedMinimum = s.FixedMinimum;
                FixedMaximum = s.FixedMaximum;
            }

            ScalePointsPerBar = s.ScalePointsPerBar;
            PointsPerBar      = s.PointsPerBar;

            // Display
            ShowTicker              = s.ShowTicker;
            ShowOHLC                = s.ShowOHLC;
            ShowQuickTradingButtons = s.ShowQuickTradingButtons;
            ShowBidPriceLine        = s.ShowBidPriceLine;
            ShowAskPriceLine        = s.ShowAskPriceLine;
            ShowLastPriceLine       = s.ShowLastPriceLine;
            ShowPeriodSeparators    = s.ShowPeriodSeparators;
            ShowGrid                = s.ShowGrid;
            ShowTickVolumes         = s.ShowTickVolumes;
            ShowRealVolumes         = s.ShowRealVolumes;
            ShowObjectDescriptions  = s.ShowObjectDescriptions;
            ShowTradeLevels         = s.ShowTradeLevels;
            ShowTradeHistory        = s.ShowTradeHistory;

            // Colors
            BackgroundColor          = ParseColor(s.BackgroundColor,          BackgroundColor);
            ForegroundColor          = ParseColor(s.ForegroundColor,          ForegroundColor);
            GridColor                = ParseColor(s.GridColor,                GridColor);
            BarUpColor               = ParseColor(s.BarUpColor,               BarUpColor);
            BarDownColor             = ParseColor(s.BarDownColor,             BarDownColor);
            BullCandleColor          = ParseColor(s.BullCandleColor,          BullCandleColor);
            BearCandleColor          = ParseColor(s.BearCandleColor,          BearCandleColor);
            WickColor                = ParseColor(s.WickColor,                WickColor);
            LineChartColor           = ParseColor(s.LineChartColor,           LineChartColor);
            VolumesBColor            = ParseColor(s.VolumesColor,             VolumesBColor);
            ScaleLineColor           = ParseColor(s.ScaleLineColor,           ScaleLineColor);
            CrosshairColor           = ParseColor(s.CrosshairColor,           CrosshairColor);
            CrosshairLabelBackground = ParseColor(s.CrosshairLabelBackground, CrosshairLabelBackground);
            BidPriceLineColor        = ParseColor(s.BidPriceLineColor,        BidPriceLineColor);
            AskPriceLineColor        = ParseColor(s.AskPriceLineColor,        AskPriceLineColor);
            LastPriceLineColor       = ParseColor(s.LastPriceLineColor,       LastPriceLineColor);
            StopLevelsColor          = ParseColor(s.StopLevelsColor,          StopLevelsColor);

            // Assigned last and under suppression, so it only restores which list row is selected
            // and does not recolour anything.
            SelectedSchemeIndex = s.SelectedSchemeIndex;
        }
        finally { _suppressSchemeChange = false; }
    }

    // ── Static helpers ─────────────────────────────────────────────────

    private static string ColorToHex(Avalonia.Media.Color c)
        => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Reads the "#RRGGBB" strings that ColorToHex writes. Alpha is dropped on writing, so colours
    /// parsed back this way are opaque.
    /// </summary>
    private static Avalonia.Media.Color ParseColor(string hex, Avalonia.Media.Color fallback)
    {
        // Null or whitespace input returns the fallback at once, and any exception from Parse also
        // gives the fallback.
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try   { return Avalonia.Media.Color.Parse(hex); }
        catch { return fallback; }
    }

    // ═══════════════════════════════════════════════════════════════════
    // UTILITY
    // ═══════════════════════════════════════════════════════════════════
    public void ResetToDefaults()
    {
        // Colours are not reset directly. Setting SelectedSchemeIndex to 0 at the end reloads Dark
        // colours through OnSelectedSchemeIndexChanged, but only when the index was not already 0,
        // because the generated setter skips unchanged values.
        IsCandlesticks = true;
        IsBarChart = IsLineChart = IsAreaChart = IsHeikinAshi = false;
        ChartOnForeground = false;
        ChartShift = ChartAutoScroll = true;
        ScaleFixOneToOne = ScaleFix = false;
        FixedMaximum = 1.0;
        FixedMinimum = 0.0;
        ScalePointsPerBar = false; PointsPerBar = 1.0;
        ShowTicker              = true;
        ShowOHLC                = false;
        ShowQuickTradingButtons = true;
        ShowBidPriceLine        = true;
        ShowAskPriceLine        = true;
        ShowLastPriceLine       = false;
        ShowPeriodSeparators    = false;
        ShowGrid                = false;
        ShowTickVolumes         = false;
        ShowRealVolumes         = false;
        ShowObjectDescriptions  = false;
        ShowTradeLevels         = true;
        ShowTradeHistory        = true;
        SelectedSchemeIndex     = 0;
    }

    /// <summary>
    /// The first built-in theme whose compared colours match sets the index, and no match selects
    /// Custom. The flag keeps this from running ApplyColorScheme.
    /// </summary>
    private void DetectColorScheme(GARVARIA.UI.Chart.Models.ChartTheme theme)
    {
        _suppressSchemeChange = true;
        try {
            if      (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Dark))           SelectedSchemeIndex = 0;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Modern))         SelectedSchemeIndex = 1;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Classic))        SelectedSchemeIndex = 2;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Hollow))         SelectedSchemeIndex = 3;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Light))          SelectedSchemeIndex = 4;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.MidnightBlue))   SelectedSchemeIndex = 5;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.SolarizedDark))  SelectedSchemeIndex = 6;
            else if (Matches(theme, GARVARIA.UI.Chart.Models.ChartTheme.Arctic))         SelectedSchemeIndex = 7;
            else                                                                         SelectedSchemeIndex = ColorSchemes.Count - 1;
        }
        finally { _suppressSchemeChange = false; }
    }
    /// <summary>
    /// Only background, grid and the four bull/bear colours are compared. Themes that differ only
    /// in wick, scale text or crosshair colours are therefore detected as the same scheme.
    /// </summary>
    private static bool Matches(GARVARIA.UI.Chart.Models.ChartTheme a, GARVARIA.UI.Chart.Models.ChartTheme b) =>
        a.BackgroundColor == b.BackgroundColor && a.GridColor == b.GridColor &&
        a.BullishColor    == b.BullishColor    && a.BearishColor == b.BearishColor &&
        a.BullishFillColor== b.BullishFillColor&& a.BearishFillColor == b.BearishFillColor;

    // ── "5m" → 5, "1h" → 60, "1d" → 1440, "1w" → 10080, "1mn" → 43200 ──
    private static int ParseIntervalMinutes(string interval)
    {
        // Blank input gives 0. "1d", "1w" and "1mn" are matched exactly before the suffix rules.
        // "15m" gives 15 and "4h" gives 4 × 60 = 240. Matching is case-sensitive, so "4H", "2d" or
        // a bare "m" all return 0 and the caller keeps the raw label.
        if (string.IsNullOrWhiteSpace(interval)) return 0;
        // Named intervals
        if (interval == "1d")  return 1440;
        if (interval == "1w")  return 10080;
        if (interval == "1mn") return 43200;
        // Standard suffixes
        if (interval.EndsWith("m") && int.TryParse(interval[..^1], out int m)) return m;
        if (interval.EndsWith("h") && int.TryParse(interval[..^1], out int h)) return h * 60;
        return 0;
    }
}
