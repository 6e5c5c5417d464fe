/*
 * Tests for StockChart, its drawing manager and the views around it. Most run on Avalonia's
 * headless platform; the two trend-line drag tests are plain facts that need no UI. Candles builds
 * a fixed synthetic one-minute series. ShownChart puts a StockChart in a shown window so layout
 * gives it real bounds. History turns the same series into OHLCData for view models. Several tests
 * read private fields or call private methods by reflection to check state that has no public
 * accessor. Tests that open windows through the shared singletons (MdiChartService,
 * ChartToolbarBridge) close what they opened so that later tests start empty.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using GARVARIA.Application.Indicators;
using GARVARIA.Application.Services;
using GARVARIA.UI.Chart;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart.Drawing;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Chart.Models;
using GARVARIA.UI.Chart.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Views.ToolWindow.Chart;
using Xunit;

namespace Tests.GARVARIAUI;

/// <summary>
/// xUnit never runs two tests of one named collection at the same time, so these tests take turns
/// on the singletons and the headless dispatcher.
/// </summary>
[Collection("GARVARIAUI")]
public class ChartTests
{
    /// <summary>
    /// Builds count candles one minute apart. The midpoint follows a sine of amplitude 0.01 that
    /// repeats about every 44 bars (2π·7), plus a drift of 0.0001 per bar. The four prices sit at
    /// mid −0.0005, +0.002, −0.002 and +0.0005, and volume is 100 + i. For example, i = 0 gives mid
    /// 1.1 and volume 100.
    /// </summary>
    private static ObservableCollection<Candle> Candles(int count)
    {
        var list = new ObservableCollection<Candle>();
        // A fixed UTC start in Unix milliseconds makes every run produce the same times; each bar
        // adds 60_000 ms.
        long t0 = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        for (int i = 0; i < count; i++)
        {
            double mid = 1.1 + 0.01 * Math.Sin(i / 7.0) + i * 0.0001;
            list.Add(new Candle(t0 + i * 60_000L, mid - 0.0005, mid + 0.002, mid - 0.002, mid + 0.0005, 100 + i));
        }
        return list;
    }

    /// <summary>
    /// Bounds, pixel conversion and rendering only work once the window is shown and laid out; the
    /// returned chart's Parent is that 900x500 window, which the crosshair test relies on.
    /// </summary>
    private static StockChart ShownChart(int candles)
    {
        var chart = new StockChart { Candles = Candles(candles) };
        var window = new Window { Width = 900, Height = 500, Content = chart };
        window.Show();
        return chart;
    }

    [AvaloniaFact]
    public void Candles_map_to_pixels_and_back_and_zoom_steps_narrow_the_view()
    {
        var chart = ShownChart(300);
        // Shows bars 200 to 300 of the 300, and the chart reports back exactly the range it was
        // given.
        chart.SetVisibleXRange(200, 300);
        Assert.Equal((200, 300), chart.GetVisibleXRange());

        var (min, max) = chart.GetVisibleYRange();
        // The middle of the visible price range keeps the point inside the plot, so the round trip
        // is not clipped.
        double price = (min + max) / 2;
        var pixel = chart.CoordinatesToPixel(new ChartCoordinates(250, price));
        var back = chart.PixelToCoordinates(pixel);
        // The bar index comes back exact; the price only to 6 decimals, because it passes through
        // floating-point pixel arithmetic.
        Assert.Equal(250, back.X);
        Assert.Equal(price, back.Y, 6);
        Assert.True(pixel.X > 0 && pixel.X < chart.Bounds.Width);

        // One zoom-in step has to show fewer than the 100 bars set above.
        chart.StepZoomIn();
        var (s, e) = chart.GetVisibleXRange();
        Assert.True(e - s < 100, $"zoom-in kept {e - s} candles");
        chart.ResetZoomStep();
        Assert.Equal(0, chart.ZoomInStep);
    }

    [AvaloniaFact]
    public void Overlay_indicator_stays_on_the_chart_and_oscillator_opens_a_pane()
    {
        var chart = ShownChart(200);
        var panes = new List<(string Name, double[] Values)>();
        chart.OscillatorAdded += (name, values, _) => panes.Add((name, values));

        // SMA is an overlay, so it raises no OscillatorAdded; RSI must raise exactly one, carrying
        // one value per candle.
        chart.AddSMA(14);
        Assert.Empty(panes);
        chart.AddRSI(14);

        var rsi = Assert.Single(panes);
        Assert.StartsWith("RSI", rsi.Name);
        Assert.Equal(200, rsi.Values.Length);
        // NaN entries are left out of the check; every other RSI value must lie in 0..100.
        Assert.All(rsi.Values.Where(v => !double.IsNaN(v)), v => Assert.InRange(v, 0, 100));
        // The snapshot lists indicators in the order they were added, under their short names.
        Assert.Equal(new[] { "SMA", "RSI" }, chart.GetIndicatorSnapshot().Select(s => s.Name));

        chart.RemoveIndicator("SMA");
        Assert.Equal("RSI", Assert.Single(chart.GetIndicatorSnapshot()).Name);

        // Chaikin Volatility's pane compares the smoothed range with its value period bars back,
        // as the indicator calculator does, on candles whose range changes.
        chart.Candles = new ObservableCollection<Candle>(chart.Candles!.Select((c, i) => c with { High = c.High + 0.0001 * (i % 25) }));
        // The new collection adds 0.0001·(i % 25) to each high, a sawtooth from 0 to 0.0024 that
        // restarts every 25 bars. Without it every range would be 0.004 and the oscillator flat.
        chart.AddChaikinVolatility();
        // The reference series is computed straight from the calculator, using only time, high and
        // low and a default IndicatorInstance, so the pane must use the same default parameters.
        var expected = new ChaikinVolatilityCalculator().Calculate(chart.Candles.Select(c => new GARVARIA.Domain.Models.OHLCData
            { Time = DateTimeOffset.FromUnixTimeMilliseconds(c.Time).UtcDateTime, High = c.High, Low = c.Low }).ToList(),
            new GARVARIA.Domain.Models.Indicators.IndicatorInstance());
        var chaikin = panes.Single(p => p.Name.StartsWith("Chaikin Vol")).Values;
        // At least one value above 1 shows the comparison runs over a series that really moves.
        Assert.Contains(expected, e => e.Value is > 1);
        // A null reference value counts as 0 and is compared with the pane value at the same
        // index, to 9 decimals.
        Assert.All(expected.Select((e, i) => (e.Value ?? 0, chaikin[i])), pair => Assert.Equal(pair.Item1, pair.Item2, 9));
    }

    [AvaloniaFact]
    public void Crosshair_measurement_counts_points_in_the_symbols_digits()
    {
        var chart = ShownChart(200);
        // With 3 price digits one point is 0.001, so the label shows the price move times 1000. A
        // move of 0.0123 reads as Points 12.
        chart.PriceDigits = 3;
        chart.SetCrosshairMeasureMode(true);
        var (min, max) = chart.GetVisibleYRange();
        // Bars 150 and 180, at 30% and 70% of the visible price range, give a measurable move in
        // both directions.
        var from = chart.CoordinatesToPixel(new ChartCoordinates(150, min + (max - min) * 0.3));
        var to = chart.CoordinatesToPixel(new ChartCoordinates(180, min + (max - min) * 0.7));
        var window = (Window)chart.Parent!;
        // Pressing and then moving the mouse in measure mode is the drag the chart measures.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);

        // Rendering into a DrawingGroup records the output, so the drawn text can be read back.
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
            chart.Render(context);
        // Walks nested groups and collects the characters of each glyph run; drawings of any other
        // kind give no text.
        static IEnumerable<string> Texts(Drawing d) => d is DrawingGroup g ? g.Children.SelectMany(Texts)
            : d is GlyphRunDrawing { GlyphRun: { } run } ? new[] { new string(run.Characters.Span) } : Array.Empty<string>();

        // The expected move uses the prices that the two mouse pixels map back to, the same pixels
        // the chart received.
        var priceMove = Math.Abs(chart.PixelToCoordinates(to).Y - chart.PixelToCoordinates(from).Y);
        // The trailing space stops a shorter count from matching as the prefix of a longer one,
        // such as 12 inside 123.
        Assert.Contains($"Points {(int)Math.Round(priceMove * 1000)} ", string.Concat(Texts(drawing)));
    }

    [AvaloniaFact]
    public void Chart_squeezed_below_its_labels_height_still_draws_a_line_and_the_crosshair()
    {
        // A fixed height of 26 with top alignment keeps the window from stretching the chart back
        // to full size.
        var chart = new StockChart { Candles = Candles(200), Height = 26, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        var window = new Window { Width = 900, Height = 500, Content = chart };
        window.Show();
        DrawingGroup Render()
        {
            var drawing = new DrawingGroup();
            using (var context = drawing.Open())
                chart.Render(context);
            return drawing;
        }
        // This first render runs before the line and crosshair exist; the later render is the one
        // that must cope with them.
        Render();

        // The plot is then a few pixels tall, less than a price badge or the crosshair's label.
        var (min, max) = chart.GetVisibleYRange();
        chart.DrawingManager.AddDrawing(new HorizontalLine((min + max) / 2));
        chart.SetCrosshairMeasureMode(true);
        // Moving over bar 150 at the line's price puts the crosshair and its label on top of the
        // horizontal line.
        window.MouseMove(chart.CoordinatesToPixel(new ChartCoordinates(150, (min + max) / 2)));

        // The test passes if the render finishes and still emits drawings.
        Assert.NotEmpty(Render().Children);
    }

    [AvaloniaFact]
    public void Stochastic_gator_and_adx_send_all_their_lines_to_their_panes()
    {
        var chart = ShownChart(200);
        var panes = new Dictionary<string, string[]>();
        // Stores each pane's series names under the pane name; a later pane with the same name
        // would overwrite the entry.
        chart.MultiSeriesOscillatorAdded += (name, _, series, _, _) => panes[name] = series.Select(x => x.Name).ToArray();

        chart.AddStochastic(14, 3);
        chart.AddGatorOscillator();
        chart.AddADX(14);

        // Pane names carry the parameters, and each indicator sends every one of its lines to its
        // pane.
        Assert.Equal(new[] { "%K", "%D" }, panes["Stochastic (14,3)"]);
        Assert.Equal(new[] { "Upper", "Lower" }, panes["Gator"]);
        Assert.Equal(new[] { "ADX", "+DI", "-DI" }, panes["ADX (14)"]);
    }

    [AvaloniaFact]
    public void Closing_the_second_stochastics_pane_removes_that_stochastic()
    {
        var chart = ShownChart(200);
        var panes = new List<string>();
        chart.MultiSeriesOscillatorAdded += (name, _, _, _, _) => panes.Add(name);
        chart.AddStochastic(14, 3);
        chart.AddStochastic(5, 3);
        // A second stochastic gets " #2" after its pane name, so the two panes can be told apart.
        Assert.Equal("Stochastic (5,3) #2", panes[^1]);

        // Returns true when a pane of that name was found and its indicator removed.
        Assert.True(chart.RemoveOscillatorInstanceByPaneName("Stochastic (5,3) #2"));
        var left = Assert.Single(chart.GetIndicatorSnapshot());
        // The remaining snapshot uses the short name STOCH and the first instance's period of 14.
        Assert.Equal(("STOCH", 14.0), (left.Name, left.Period));
    }

    [AvaloniaFact]
    public void Registered_indicator_is_calculated_by_the_indicator_service()
    {
        var service = new IndicatorService(null);
        // Fills the service with every indicator the bootstrapper knows, so Momentum can be found
        // by name.
        IndicatorBootstrapper.RegisterAllIndicators(service);
        var chart = ShownChart(200);

        Assert.True(chart.AddRegisteredIndicator("Momentum", service));
        var snap = Assert.Single(chart.GetIndicatorSnapshot());
        // An indicator added through the service is stored under a name that
        // IsGenericIndicatorName recognises.
        Assert.True(StockChart.IsGenericIndicatorName(snap.Name));
        // An unknown name returns false.
        Assert.False(chart.AddRegisteredIndicator("NoSuchIndicator", service));
    }

    [Fact]
    public void Trend_line_is_drawn_by_two_clicks_hit_moved_and_deleted()
    {
        // A width of 100 bars at 8 px per bar gives exactly the 800 px used below; 400 px cover a
        // price span of 1.0.
        var vp = new ChartViewport { StartIndex = 0, EndIndex = 100, MinPrice = 1.0, MaxPrice = 2.0 };
        vp.SetBarSpacingSilent(8);
        double w = 800, h = 400;
        var manager = new DrawingManager();
        int completed = 0;
        manager.DrawingCompleted += () => completed++;

        // In TrendLine mode the first press anchors the line and the second finishes it. That
        // fires DrawingCompleted once and puts the mode back to None.
        manager.SetMode(ChartDrawingMode.TrendLine);
        manager.OnPointerPressed(10, 1.2, vp, w, h);
        manager.OnPointerPressed(50, 1.6, vp, w, h);
        var line = Assert.IsType<TrendLine>(Assert.Single(manager.Drawings));
        Assert.Equal(1, completed);
        Assert.Equal(ChartDrawingMode.None, manager.CurrentMode);

        // A click on the middle of the line selects it and drags it 5 bars right.
        Assert.True(manager.OnPointerPressed(30, 1.4, vp, w, h));
        // The press at (30, 1.4) is exactly the midpoint of (10, 1.2) and (50, 1.6).
        Assert.Same(line, manager.SelectedDrawing);
        // A 5-bar move shifts both ends by 5, to 15 and 55, while the prices stay the same.
        manager.OnPointerMoved(35, 1.4);
        manager.OnPointerReleased();
        Assert.Equal((15, 55), (line.StartIndex, line.EndIndex));

        // A click far from it selects nothing.
        Assert.False(manager.OnPointerPressed(90, 1.9, vp, w, h));

        // After the move, the line's middle is at bar 35, so this press selects it again for
        // removal.
        manager.OnPointerPressed(35, 1.4, vp, w, h);
        manager.RemoveSelected();
        Assert.Empty(manager.Drawings);
    }

    [Fact]
    public void Trend_line_dragged_in_small_steps_follows_the_pointer()
    {
        var vp = new ChartViewport { StartIndex = 0, EndIndex = 100, MinPrice = 1.0, MaxPrice = 2.0 };
        vp.SetBarSpacingSilent(8);
        var manager = new DrawingManager();
        var line = new TrendLine(10, 1.2, 50, 1.6);
        manager.AddDrawing(line);

        // Ten moves of 0.3 bars take the pointer 3 bars right; the line goes with it.
        Assert.True(manager.OnPointerPressed(30, 1.4, vp, 800, 400));
        // The pointer ends 3 bars right of the press. The expected 13 and 53 require the offset to
        // be measured from the press point each time; rounding every 0.3-bar step to whole bars on
        // its own would leave the line at 10 and 50.
        for (int i = 1; i <= 10; i++)
            manager.OnPointerMoved(30 + i * 0.3, 1.4);
        manager.OnPointerReleased();
        Assert.Equal((13, 53), (line.StartIndex, line.EndIndex));
    }

    [AvaloniaFact]
    public async Task Drawings_survive_a_save_and_load()
    {
        // A unique temp folder, set on the static StorageDirectory before saving, keeps the test's
        // files apart from others; the finally block removes the folder.
        var folder = Path.Combine(Path.GetTempPath(), "chart-drawings-" + Guid.NewGuid().ToString("N"));
        StockChartDrawingPersistenceService.StorageDirectory = folder;
        try
        {
            var chart = ShownChart(120);
            chart.DrawingManager.AddDrawing(new TrendLine(10, 1.09, 60, 1.11) { ExtendRight = true });
            chart.DrawingManager.AddDrawing(new FibonacciRetracements(20, 1.08, 80, 1.12));
            await StockChartDrawingPersistenceService.SaveAsync("chart-a", chart);

            // Load returns the drawings in their saved order, with all their fields, including
            // ExtendRight.
            var loaded = StockChartDrawingPersistenceService.Load("chart-a");
            Assert.Equal(2, loaded.Count);
            var trend = Assert.IsType<TrendLine>(loaded[0]);
            Assert.Equal((10, 1.09, 60, 1.11, true), (trend.StartIndex, trend.StartPrice, trend.EndIndex, trend.EndPrice, trend.ExtendRight));
            var fib = Assert.IsType<FibonacciRetracements>(loaded[1]);
            Assert.Equal((20, 80), (fib.StartIndex, fib.EndIndex));
            // The save records the candle time under each anchor index, so the first anchor holds
            // candle 20's time.
            Assert.Equal(chart.Candles![20].Time, fib.AnchorTimesMs[0]);
            // A chart id that was never saved loads as an empty list.
            Assert.Empty(StockChartDrawingPersistenceService.Load("chart-b"));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Oscillator_drawings_stay_when_a_later_save_was_cut_off()
    {
        var drawing = new GARVARIA.UI.Chart.Oscillators.OscillatorPaneDrawing { StartIndex = 10, StartValue = 30, EndIndex = 40, EndValue = 70 };
        await OscillatorDrawingsPersistence.SaveAsync("osc-cut-off", new Dictionary<string, IReadOnlyList<GARVARIA.UI.Chart.Oscillators.OscillatorPaneDrawing>>
        {
            ["RSI (14)"] = new[] { drawing }
        });

        // The program stopped while writing the next save: its .tmp holds only the file's start.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            GARVARIA.Domain.Branding.Brand.AppDataFolder, "OscillatorDrawings", "osc-cut-off.json");
        var saved = File.ReadAllText(path);
        // Half of the saved text stands for a cut-off write, which is not a valid document.
        File.WriteAllText(path + ".tmp", saved.Substring(0, saved.Length / 2));
        // Stamping the .tmp a minute newer than the saved file makes it look like the latest
        // write; Load must still return the complete earlier data.
        File.SetLastWriteTimeUtc(path + ".tmp", File.GetLastWriteTimeUtc(path).AddMinutes(1));

        var loaded = Assert.Single(OscillatorDrawingsPersistence.Load("osc-cut-off"));
        Assert.Equal("RSI (14)", loaded.PaneName);
        Assert.Equal((10, 40), (loaded.Drawings[0].StartIndex, loaded.Drawings[0].EndIndex));
        OscillatorDrawingsPersistence.Delete("osc-cut-off");
        File.Delete(path + ".tmp");
    }

    [AvaloniaFact]
    public void Indicator_snapshot_rebuilds_the_same_indicators_on_another_chart()
    {
        var first = ShownChart(200);
        first.AddEMA(21);
        first.AddMACD(12, 26, 9);
        // Sets a colour and a level on the MACD entry, so the snapshot carries visuals as well as
        // periods.
        first.SetIndicatorVisuals(new IndicatorConfigSnapshot("MACD", 0, 12, 26, 9) { MainColorHex = "#FF00FF00", Level1 = 0.001 });
        // A round trip through System.Text.Json shows the snapshot survives serialization, not
        // only copying in memory.
        var json = System.Text.Json.JsonSerializer.Serialize(first.GetIndicatorSnapshot());

        var second = ShownChart(200);
        var panes = new List<string>();
        // Both events are watched, so MACD's pane is found whichever of the two it is announced
        // through.
        second.OscillatorAdded += (name, _, _) => panes.Add(name);
        second.MultiSeriesOscillatorAdded += (name, _, _, _, _) => panes.Add(name);
        second.ApplyIndicatorSnapshot(System.Text.Json.JsonSerializer.Deserialize<List<IndicatorConfigSnapshot>>(json));

        var snaps = second.GetIndicatorSnapshot();
        Assert.Equal(new[] { "EMA", "MACD" }, snaps.Select(s => s.Name));
        Assert.Equal(21, snaps[0].Period);
        Assert.Equal("#FF00FF00", snaps[1].MainColorHex);
        Assert.Equal(0.001, snaps[1].Level1);
        Assert.Contains(panes, p => p.StartsWith("MACD"));
    }

    [AvaloniaFact]
    public void Overlay_colour_chosen_is_kept_on_rebuild_and_on_new_candles()
    {
        var chart = ShownChart(200);
        chart.AddSMA(30);
        // The with-copy changes only the colour and keeps the name and period that identify the
        // SMA.
        chart.SetIndicatorVisuals(chart.GetIndicatorSnapshot()[0] with { MainColorHex = "#FFFF00FF" });
        // Reapplying the chart's own snapshot rebuilds its indicators, and the chosen colour has
        // to survive that rebuild.
        chart.ApplyIndicatorSnapshot(chart.GetIndicatorSnapshot().ToList());
        // The private colour table is keyed by name and period, here SMA_30.
        var colors = (Dictionary<string, Avalonia.Media.Color>)typeof(StockChart)
            .GetField("_indicatorColors", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(chart)!;
        Assert.Equal(Avalonia.Media.Colors.Magenta, colors["SMA_30"]);

        // Adding a candle one minute after the last changes the collection; the colour must stay
        // after the chart reacts.
        chart.Candles!.Add(chart.Candles[^1] with { Time = chart.Candles[^1].Time + 60_000 });
        Assert.Equal(Avalonia.Media.Colors.Magenta, colors["SMA_30"]);
    }

    [AvaloniaFact]
    public void Chart_shift_turned_off_stays_off_on_redraw()
    {
        var chart = ShownChart(300);
        chart.IsChartShiftEnabled = false;
        chart.InvalidateVisual();
        // Running queued dispatcher jobs and forcing a render tick lets any redraw-time logic run
        // before the checks.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Assert.Equal(0, chart.ChartShiftBars);
        // With shift off, the view ends at bar 300, the candle count, leaving no empty bars on the
        // right.
        Assert.Equal(300, chart.GetVisibleXRange().Item2);
    }

    [AvaloniaFact]
    public void Volumes_pane_shows_the_charts_bars_after_chart_options_apply()
    {
        var view = new StockChartView("volumes-sync", "EURUSD", default, 1);
        new Window { Width = 900, Height = 600, Content = view }.Show();
        view.ViewModel.LoadCandles(History(200));
        // Volumes open an oscillator pane, which is the only pane here.
        view.StockChart.AddVolume();
        var options = new ChartOptionsViewModel();
        options.LoadFromChart(view.StockChart, view.ViewModel);
        options.ApplyToChart(view.StockChart, view.ViewModel);
        // Jobs, a render tick and then jobs again let work queued by the render also finish before
        // the pane is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var pane = view.OscillatorPaneManager!.GetPane(Assert.Single(view.OscillatorPaneManager.GetPaneIds()))!;
        int Field(string name) => (int)typeof(GARVARIA.UI.Chart.Oscillators.OscillatorPane)
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(pane)!;
        // The pane's private visible range must equal the chart's after options are loaded and
        // applied unchanged.
        Assert.Equal(view.StockChart.GetVisibleXRange(), (Field("_startIndex"), Field("_endIndex")));
        view.Dispose();
    }

    [AvaloniaFact]
    public void Toolbar_actions_reach_the_active_chart_view()
    {
        var view = new StockChartView("toolbar-test", "EURUSD", default, 1);
        new Window { Width = 900, Height = 600, Content = view }.Show();
        view.ViewModel.LoadCandles(Candles(200).Select(c => new GARVARIA.Domain.Models.OHLCData
        {
            Time = DateTimeOffset.FromUnixTimeMilliseconds(c.Time).UtcDateTime, Open = c.Open, High = c.High, Low = c.Low, Close = c.Close, Volume = c.Volume
        }).ToList());
        var bridge = ChartToolbarBridge.Instance;
        // The bridge forwards toolbar actions to whichever chart was registered last.
        bridge.RegisterActiveChart(view);

        bridge.SendToolbarAction(ChartToolbarAction.HeikinAshiChart);
        Assert.Equal(PriceStyle.HeikinAshi, view.StockChart.PriceStyle);
        bridge.SendToolbarAction(ChartToolbarAction.AddRelativeStrengthIndex);
        Assert.Equal("RSI", Assert.Single(view.StockChart.GetIndicatorSnapshot()).Name);
        // The RSI action adds the indicator and opens one pane in the view's pane manager.
        Assert.Equal(1, view.OscillatorPaneManager!.Count);
        bridge.SendToolbarAction(ChartToolbarAction.TrendLine);
        Assert.Equal(ChartDrawingMode.TrendLine, view.StockChart.DrawingManager.CurrentMode);

        // Another chart registered as active: this one no longer reacts.
        bridge.RegisterActiveChart(new object());
        bridge.SendToolbarAction(ChartToolbarAction.LineChart);
        Assert.Equal(SeriesType.Candle, view.StockChart.SeriesType);
        view.Dispose();
    }

    [AvaloniaFact]
    public void Closed_oscillator_panes_leave_the_sync_and_crosshair_managers()
    {
        var view = new GARVARIA.UI.Views.ToolWindow.ChartView(new GARVARIA.UI.ViewModels.ChartTabViewModel("osc-close", "", default, 1));
        new Window { Width = 900, Height = 600, Content = view }.Show();
        object Field(object o, string name) => o.GetType()
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;
        // The pane manager and the two sync managers are private fields, so the test reads them by
        // reflection and counts the oscillator collections in each sync manager.
        var panes = (OscillatorPaneManager)Field(view, "_oscillatorPaneManager");
        var sync = (System.Collections.ICollection)Field(Field(view, "_chartSyncManager"), "_oscillatorCharts");
        var cross = (System.Collections.ICollection)Field(Field(view, "_crosshairSyncManager"), "_oscillatorCharts");
        var definition = new GARVARIA.Domain.Models.Indicators.IndicatorDefinition();
        var first = new GARVARIA.Domain.Models.Indicators.IndicatorInstance { DisplayName = "RSI" };
        // Two oscillators that differ only in DisplayName get two panes, each registered with both
        // managers.
        panes.AddOrUpdateOscillator(first, definition);
        panes.AddOrUpdateOscillator(new GARVARIA.Domain.Models.Indicators.IndicatorInstance { DisplayName = "CCI" }, definition);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal((2, 2), (sync.Count, cross.Count));

        // Removing one pane by its instance Id drops it from both managers.
        panes.RemoveOscillator(first.Id);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal((1, 1), (sync.Count, cross.Count));
        // ClearAll is counted without running dispatcher jobs first, so its removal from both
        // managers takes effect at once.
        panes.ClearAll();
        Assert.Equal((0, 0), (sync.Count, cross.Count));
    }

    /// <summary>
    /// The same series as Candles, with Unix milliseconds turned into UTC DateTime, for view models
    /// that load OHLCData.
    /// </summary>
    private static List<GARVARIA.Domain.Models.OHLCData> History(int count) => Candles(count).Select(c => new GARVARIA.Domain.Models.OHLCData
    {
        Time = DateTimeOffset.FromUnixTimeMilliseconds(c.Time).UtcDateTime, Open = c.Open, High = c.High, Low = c.Low, Close = c.Close, Volume = c.Volume
    }).ToList();

    [AvaloniaFact]
    public void History_candles_keep_their_volume_and_ticks_add_to_it()
    {
        var vm = new StockChartViewModel("EURUSD", "1m");
        vm.LoadCandles(History(50));
        // The last of 50 history candles keeps volume 100 + 49 = 149.
        Assert.Equal(149, vm.Candles[^1].Volume);

        var last = DateTimeOffset.FromUnixTimeMilliseconds(vm.Candles[^1].Time).UtcDateTime;
        // A tick 10 s after the last bar's start falls in the same minute and adds one to its
        // volume: 149 becomes 150.
        vm.ApplyRealTick(vm.Candles[^1].Close, vm.Candles[^1].Close + 0.0002, 5, last.AddSeconds(10));
        Assert.Equal(150, vm.Candles[^1].Volume);
        // At 70 s the tick lands in the next minute and starts candle 51, with volume 1.
        vm.ApplyRealTick(vm.Candles[^1].Close, vm.Candles[^1].Close + 0.0002, 5, last.AddSeconds(70));
        Assert.Equal((51, 1.0), (vm.Candles.Count, vm.Candles[^1].Volume));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Chart_menu_shows_the_chart_state_and_its_items_reach_the_chart()
    {
        var view = new StockChartView("menu-test", "EURUSD", default, 1);
        var window = new Window { Width = 900, Height = 600, Content = view };
        window.Show();
        view.ViewModel.LoadCandles(History(200));
        ChartToolbarBridge.Instance.RegisterActiveChart(view);
        view.StockChart.ShowGrid = false;
        view.StockChart.IsChartShiftEnabled = true;
        view.StockChart.DrawingManager.AddDrawing(new TrendLine(10, 1.09, 60, 1.11));

        // Right-clicking opens the menu so its items are built from the current chart state; the
        // helper then reads the private menu, closes it and returns the first item whose header
        // starts with the title.
        MenuItem Item(string title)
        {
            window.MouseDown(new Point(300, 200), Avalonia.Input.MouseButton.Right);
            window.MouseUp(new Point(300, 200), Avalonia.Input.MouseButton.Right);
            var menu = (ContextMenu)typeof(StockChartView).GetField("_chartMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
            menu.Close();
            return ((IEnumerable<Control>)menu.ItemsSource!).OfType<MenuItem>().First(m => ((string)m.Header!).StartsWith(title));
        }

        // The items mirror the chart: grid off, shift on, and no volumes pane yet.
        Assert.Equal((false, true, false), (Item("Grid").IsChecked, Item("Chart Shift").IsChecked, Item("Volumes").IsChecked));
        Item("Chart Shift").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Item("Volumes").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // The clicks turn shift off and add volumes, and a freshly opened menu shows both.
        Assert.Equal((false, true), (Item("Chart Shift").IsChecked, Item("Volumes").IsChecked));
        Assert.False(view.StockChart.IsChartShiftEnabled);

        Item("Object List").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var objects = Assert.Single(window.OwnedWindows.OfType<ObjectListWindow>());
        // The Object List window's Delete button removes the single trend line.
        objects.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Delete")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(view.StockChart.DrawingManager.Drawings);
        objects.Close();
        // The view model is read before Dispose, so the later check can compare handler targets
        // with it.
        var menuViewModel = typeof(StockChartView).GetField("_menuViewModel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
        view.Dispose();
        // Closed, the chart's menu no longer hangs on the theme service.
        var themeChanged = (Delegate?)typeof(GARVARIA.Infrastructure.Services.ThemeService).GetField("ThemeChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(GARVARIA.Infrastructure.Services.ThemeService.Instance);
        Assert.DoesNotContain(themeChanged?.GetInvocationList() ?? Array.Empty<Delegate>(), d => ReferenceEquals(d.Target, menuViewModel));
    }

    [AvaloniaFact]
    public async Task Chart_menu_default_template_brings_the_chart_back_on_load()
    {
        var host = new MdiHost();
        var window = new Window { Width = 1200, Height = 800, Content = host };
        window.Show();
        var service = MdiChartService.Instance;
        service.Initialize(host);
        // A unique id keeps this chart apart from charts saved by earlier runs.
        var id = "default-template-" + Guid.NewGuid().ToString("N")[..8];
        var chart = (await service.OpenChartAsync("EURUSD", new SymbolId(1), 5, id))!;
        var view = (StockChartView)chart.Content!;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The window's mouse methods take window coordinates, so the chart-local point is
        // translated first.
        var at = view.StockChart.TranslatePoint(new Point(200, 150), window)!.Value;
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        var menu = (ContextMenu)typeof(StockChartView).GetField("_chartMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
        menu.Close();
        ((IEnumerable<Control>)menu.ItemsSource!).OfType<MenuItem>().First(m => Equals(m.Header, "Save as Default Template"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Closing the chart before loading means only the template can bring it back.
        chart.Close();

        var path = new WorkspaceTemplateService().GetSavedTemplates().Single(t => t.Name == "Default").Path;
        try
        {
            await new GARVARIA.UI.Views.ToolWindow.TemplateManagerWindow().LoadTemplateAsync(path);
            var back = service.FindWindowByChartId(id);
            Assert.Equal(("EURUSD", 5), (back!.SymbolName, back.Timeframe));
            // The template holds every chart open when it was saved: all of them came back.
            foreach (var open in service.GetAllMdiWindows())
                open.Close();
        }
        finally
        {
            // The template file is deleted even when an assertion fails.
            File.Delete(path);
        }
    }

    [AvaloniaFact]
    public async Task File_menu_pictures_take_the_active_chart()
    {
        var view = new GARVARIA.UI.Views.MainView();
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        // Ten rounds of jobs with 50 ms pauses give MainView's startup work time to finish before
        // charts are opened.
        for (var i = 0; i < 10; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        var service = MdiChartService.Instance;
        // Closing windows left by earlier tests makes the two charts opened here the only ones.
        foreach (var open in service.GetMdiWindows()) open.Close();
        await service.OpenChartAsync("EURUSD", new SymbolId(1), 1, "picture-a");
        var active = (await service.OpenChartAsync("GBPUSD", new SymbolId(2), 1, "picture-b"))!;

        var menu = view.GetVisualDescendants().OfType<GARVARIA.UI.Views.ToolsMenu.MainMenuView>().Single();
        // The private lookup has to return the chart of the last opened window, not the first.
        var chart = typeof(GARVARIA.UI.Views.ToolsMenu.MainMenuView)
            .GetMethod("TryGetActiveStockChart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(menu, null);
        Assert.Same(((StockChartView)active.Content!).StockChart, chart);
        foreach (var open in service.GetMdiWindows()) open.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Chart_windows_are_saved_and_restored_with_their_ids_and_places()
    {
        var host = new MdiHost();
        new Window { Width = 1200, Height = 800, Content = host }.Show();
        var service = MdiChartService.Instance;
        service.Initialize(host);
        foreach (var open in service.GetMdiWindows()) open.Close();

        var a = (await service.OpenChartAsync("EURUSD", new SymbolId(1), 5, "restore-a"))!;
        // Bounds are set before the states are collected, so the saved state includes them.
        a.SetBounds(new Rect(10, 20, 500, 300));
        var b = (await service.OpenChartAsync("GBPUSD", new SymbolId(2), 7, "restore-b"))!;
        var states = service.CollectWindowStates();
        a.Close();
        b.Close();
        Assert.Empty(service.GetMdiWindows());

        int steps = 0;
        EventHandler<WorkspaceRestoreProgressEventArgs> progress = (_, _) => steps++;
        // The handler counts restore steps and is removed afterwards, so it does not outlive the
        // test on the singleton.
        WorkspaceRestoreManager.Instance.RestoreProgressChanged += progress;
        await service.RestoreMdiWindowsAsync(states);
        WorkspaceRestoreManager.Instance.RestoreProgressChanged -= progress;

        // One progress step per restored window gives 2.
        Assert.Equal(2, steps);
        var restored = service.FindWindowByChartId("restore-a")!;
        Assert.Equal(("EURUSD", 5), (restored.SymbolName, restored.Timeframe));
        Assert.Equal(new Rect(10, 20, 500, 300), restored.NormalBounds);
        Assert.Equal("restore-a", Assert.IsType<StockChartView>(restored.Content).ChartId);
        // The window that was active when the states were collected, the last one opened, is
        // active again.
        Assert.Equal("restore-b", service.GetActiveMdiWindowId());
        foreach (var open in service.GetMdiWindows()) open.Close();
    }

    [AvaloniaFact]
    public void Chart_options_chosen_are_kept_and_the_chart_opens_with_them()
    {
        // Pointing the user-state service at a temp file keeps the saved options out of the real
        // file.
        ChartUserStateService.Instance.FilePath = Path.Combine(Path.GetTempPath(), "chart-options-" + Guid.NewGuid().ToString("N") + ".json");
        var first = new StockChartView("options-a", "AUDUSD", default, 1);
        var window = new Window { Width = 900, Height = 600, Content = first };
        window.Show();
        first.ViewModel.LoadCandles(History(100));

        // OpenChartOptions is private; it opens the options dialog as a window owned by the test
        // window.
        typeof(StockChartView).GetMethod("OpenChartOptions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(first, null);
        var dialog = Assert.Single(window.OwnedWindows.OfType<ChartOptionsWindow>());
        var options = (ChartOptionsViewModel)dialog.DataContext!;
        options.BackgroundColor = Avalonia.Media.Color.Parse("#FF102030");
        // Setting DialogResult before Close is how the dialog is accepted rather than cancelled.
        options.DialogResult = true;
        dialog.Close();
        first.Dispose();

        // A new chart with another id but the same symbol has to open with the saved background.
        var second = new StockChartView("options-b", "AUDUSD", default, 1);
        window.Content = second;
        second.ViewModel.LoadCandles(History(100));
        Assert.Equal(Avalonia.Media.Color.Parse("#FF102030"), second.StockChart.ChartTheme!.BackgroundColor);
        second.Dispose();
        window.Close();
    }

    [AvaloniaFact]
    public void Chart_options_swatches_show_their_colours()
    {
        var options = new ChartOptionsViewModel { BackgroundColor = Avalonia.Media.Color.Parse("#FF102030") };
        var dialog = new ChartOptionsWindow { DataContext = options };
        dialog.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The swatch is found by its Tag, and its brush must carry the exact colour from the view
        // model.
        var swatch = dialog.GetLogicalDescendants().OfType<Border>().Single(b => Equals(b.Tag, "BackgroundColor"));
        Assert.Equal(options.BackgroundColor, Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(swatch.Background).Color);
        dialog.Close();
    }

    [AvaloniaFact]
    public void Chart_options_read_from_the_chart_apply_back_and_reset()
    {
        var chart = ShownChart(150);
        var chartVm = new StockChartViewModel("EURUSD", "1m");
        var options = new ChartOptionsViewModel();
        options.LoadFromChart(chart, chartVm);
        // A new chart reads as candlesticks.
        Assert.True(options.IsCandlesticks);

        options.IsCandlesticks = false; // the radio group switches the other types off
        options.IsLineChart = true;
        options.ShowGrid = false;
        options.BackgroundColor = Avalonia.Media.Color.Parse("#102030");
        // Fixing the scale pins the price range to 1.0 to 1.3, which GetVisibleYRange then
        // reports.
        options.ScaleFix = true;
        options.FixedMinimum = 1.0;
        options.FixedMaximum = 1.3;
        options.ApplyToChart(chart, chartVm);

        Assert.Equal(SeriesType.Line, chart.SeriesType);
        Assert.False(chart.ShowGrid);
        Assert.Equal(Avalonia.Media.Color.Parse("#102030"), chart.ChartTheme!.BackgroundColor);
        // Applying options puts the same theme instance on both the chart and its view model.
        Assert.Same(chart.ChartTheme, chartVm.Theme);
        Assert.Equal((1.0, 1.3), chart.GetVisibleYRange());
        // The integration service's chart properties turn the grid back on.
        new ChartIntegrationService(chart, chartVm).ApplyChartProperties(true, "Black", Colors.Green, Colors.Red);
        Assert.True(chart.ShowGrid);

        // The reset changes only the options object, putting candlesticks back as the series type.
        options.ResetToDefaults();
        Assert.True(options.IsCandlesticks);
        Assert.False(options.IsLineChart);
        chartVm.Dispose();
    }
}
