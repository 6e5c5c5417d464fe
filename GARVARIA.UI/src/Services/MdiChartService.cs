/*
 * Manages the chart windows of an MDI host. OpenChartAsync builds each MdiWindow on the UI thread,
 * waits up to ten seconds for Initialize to supply the host, fills the window through
 * CreateChartView and wires its activate, close and detach requests back into this service.
 * _windows, _activeWindow and the tile state are shared by all of these operations; closing or
 * detaching the active window activates the remaining window with the highest ZIndex. ArrangeGrid
 * records bounds that ExitTileMode puts back, and in multi-chart mode a tiled grid is laid out
 * again after each open, close and host resize. The Collect and Restore methods turn windows into
 * DTOs and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.DTOs;
using GARVARIA.UI.Controls;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.Services;

/// <summary>
/// Creates, arranges, detaches, saves and restores the chart windows of the main window's MDI area,
/// and knows which chart is active.
/// </summary>
public sealed partial class MdiChartService
{
    public static MdiChartService Instance { get; } = new();

    /// <summary>
    /// Offset between cascaded windows. NextCascadeBounds cycles through eight positions, so the
    /// largest offset is 7 × 26 = 182.
    /// </summary>
    private const double CascadeStep = 26;
    /// <summary>
    /// Used when a caller passes a timeframe of zero or below.
    /// </summary>
    private const int DefaultTimeframe = 1;

    private readonly List<MdiWindow> _windows = new();
    private readonly List<Window> _externalWindows = new();
    /// <summary>
    /// Each window's NormalBounds as captured when tiling starts, so ExitTileMode can restore them;
    /// an entry is removed when its window closes.
    /// </summary>
    private readonly Dictionary<MdiWindow, Rect> _boundsBeforeTile = new();
    /// <summary>
    /// Both sources are completed once, by SignalMenuSubscriptionReady and Initialize.
    /// RunContinuationsAsynchronously stops awaiting code from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _menuSubscriptionReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _hostReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private const int HostWaitMs = 10000;
    private MdiHost? _host;
    private MdiWindow? _activeWindow;
    /// <summary>
    /// Incremented for each opened window; this creation-order number sets each window's cell in
    /// the tile grid.
    /// </summary>
    private int _displayOrder;
    private bool _multiChartMode;

    private MdiChartService() { }

    /// <summary>Raised with the new active window (null when the last one closed).</summary>
    public event EventHandler<MdiWindow?>? ActiveWindowChanged;

    public bool IsTiled { get; private set; }

    public void Initialize(MdiHost host)
    {
        // A repeated call with the same host returns early, so the SizeChanged handler is attached
        // only once per host.
        if (ReferenceEquals(_host, host))
            return;
        _host = host;
        // Releases any OpenChartAsync call that is waiting for a host; TrySetResult ignores later
        // calls.
        _hostReady.TrySetResult();
        host.SizeChanged += (_, _) =>
        {
            if (IsTiled && _multiChartMode)
                TileCurrentGrid();
        };
    }

    /// <summary>
    /// The main menu subscribes to the chart events once it is built; restoring waits for that so the
    /// restored charts find the menu in place (or goes on after the timeout).
    /// </summary>
    public void SignalMenuSubscriptionReady() => _menuSubscriptionReady.TrySetResult();

    public async Task WaitForMenuSubscriptionAsync(int timeoutMs)
    {
        // Returns on the signal or on the timeout, whichever comes first, and does not throw on
        // timeout, so the caller cannot tell which one happened.
        await Task.WhenAny(_menuSubscriptionReady.Task, Task.Delay(timeoutMs));
    }

    public Task<MdiWindow?> OpenChartAsync(string symbolName, SymbolId symbolId) =>
        OpenChartAsync(symbolName, symbolId, DefaultTimeframe, null);

    public async Task<MdiWindow?> OpenChartAsync(string symbolName, SymbolId symbolId, int timeframe, string? chartId)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
            return null;
        // Off the UI thread, the whole call is run again on it, because windows and the host are
        // UI objects.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => OpenChartAsync(symbolName, symbolId, timeframe, chartId));
        // A workspace restore can start before the chart area is in the tree; it waits for it.
        if (_host == null)
            await Task.WhenAny(_hostReady.Task, Task.Delay(HostWaitMs));
        // If there is still no host after the wait, no chart is created and the result is null.
        if (_host == null)
            return null;

        // A null chartId gets a fresh GUID in "N" form (32 hex digits), and a timeframe of 0 or
        // less becomes DefaultTimeframe.
        var window = new MdiWindow(chartId ?? Guid.NewGuid().ToString("N"), symbolName, symbolId,
            timeframe > 0 ? timeframe : DefaultTimeframe)
        {
            DisplayOrder = ++_displayOrder
        };
        // Cascade placement comes first; the restore methods may overwrite these bounds
        // afterwards.
        window.SetBounds(NextCascadeBounds());
        window.Content = CreateChartContent(window);
        window.ActivateRequested += (_, _) => Activate(window);
        window.CloseRequested += (_, _) => CloseWindow(window);
        window.DetachRequested += (_, _) => Detach(window);

        // The window is added to the list before activation and tiling, so both of those steps see
        // it.
        _windows.Add(window);
        _host.AddWindow(window);
        Activate(window);
        if (IsTiled && _multiChartMode)
            TileCurrentGrid();
        await Task.Yield();
        return window;
    }

    private Rect NextCascadeBounds()
    {
        var area = _host?.AreaSize ?? default;
        // Windows take 70% of the area but are at least 400 by 260; an area of 1000 by 300 gives
        // 700 by 260. Without a measured area they are 800 by 480.
        double width = area.Width > 0 ? Math.Max(400, area.Width * 0.7) : 800;
        double height = area.Height > 0 ? Math.Max(260, area.Height * 0.7) : 480;
        // Offsets repeat every eight windows: with 9 windows open, 9 % 8 = 1, so the next window
        // is placed at (26, 26).
        int step = _windows.Count % 8;
        return new Rect(step * CascadeStep, step * CascadeStep, width, height);
    }

    /// <summary>The chart view shown in a new window (filled in by the chart's own part).</summary>
    private Control? CreateChartContent(MdiWindow window)
    {
        Control? content = null;
        // CreateChartView sets content to a StockChartView for the window's chart and timeframe.
        CreateChartView(window, ref content);
        return content;
    }

    static partial void CreateChartView(MdiWindow window, ref Control? content);

    private void Activate(MdiWindow window)
    {
        // The window is brought to the top even when it is already active, and only then is the
        // same-window case skipped.
        _host?.BringToTop(window);
        if (ReferenceEquals(_activeWindow, window))
            return;
        // The previous window is deactivated before the new one is marked, so at most one window
        // shows as active.
        _activeWindow?.SetActive(false);
        _activeWindow = window;
        window.SetActive(true);
        if (window.Content is Control content)
            ChartToolbarBridge.Instance.RegisterActiveChart(content);
        ActiveWindowChanged?.Invoke(this, window);
    }

    private void CloseWindow(MdiWindow window)
    {
        _windows.Remove(window);
        _boundsBeforeTile.Remove(window);
        _host?.RemoveWindow(window);
        // The content is taken off the window first and disposed only if it implements
        // IDisposable.
        var content = window.Content;
        window.Content = null;
        (content as IDisposable)?.Dispose();

        if (ReferenceEquals(_activeWindow, window))
        {
            _activeWindow = null;
            // The next active window is the one with the highest ZIndex among those left; with
            // none left, listeners get null.
            var next = _windows.OrderByDescending(w => w.ZIndex).FirstOrDefault();
            if (next != null)
                Activate(next);
            else
                ActiveWindowChanged?.Invoke(this, null);
        }
        if (IsTiled && _multiChartMode)
            TileCurrentGrid();
    }

    /// <summary>Moves a chart out of the MDI area into its own top-level window.</summary>
    private Window Detach(MdiWindow window, Rect? bounds = null)
    {
        // Unlike CloseWindow, this does not dispose the content: it moves into the external
        // window, which disposes it when that window closes.
        _windows.Remove(window);
        _host?.RemoveWindow(window);
        var content = window.Content;
        window.Content = null;
        // Without given bounds, the external window takes the chart's current MDI bounds.
        var external = CreateExternalWindow(window.ChartTab, content, bounds ?? window.CurrentBounds);
        if (ReferenceEquals(_activeWindow, window))
        {
            _activeWindow = null;
            var next = _windows.OrderByDescending(w => w.ZIndex).FirstOrDefault();
            if (next != null) Activate(next); else ActiveWindowChanged?.Invoke(this, null);
        }
        return external;
    }

    private Window CreateExternalWindow(ChartTabViewModel tab, object? content, Rect bounds)
    {
        // The size is at least 300 by 200, and the position is the bounds' X and Y truncated to
        // whole pixels, so 120.7 becomes 120.
        var external = new Window
        {
            Title = $"{tab.SymbolName}, {MdiWindow.TimeframeLabel(tab.Timeframe)}",
            Width = Math.Max(300, bounds.Width),
            Height = Math.Max(200, bounds.Height),
            Content = content,
            Tag = tab,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint((int)bounds.X, (int)bounds.Y)
        };
        // Any property change on the tab rewrites the title, so a timeframe switch also shows in
        // the detached window.
        tab.PropertyChanged += (_, _) => external.Title = $"{tab.SymbolName}, {MdiWindow.TimeframeLabel(tab.Timeframe)}";
        external.Activated += (_, _) =>
        {
            if (external.Content is Control c)
                ChartToolbarBridge.Instance.RegisterActiveChart(c);
        };
        // Closing drops the window from tracking and disposes its content if it is disposable, in
        // the same way CloseWindow does for MDI windows.
        external.Closed += (_, _) =>
        {
            _externalWindows.Remove(external);
            var c = external.Content;
            external.Content = null;
            (c as IDisposable)?.Dispose();
        };
        _externalWindows.Add(external);
        external.Show();
        return external;
    }

    /// <summary>
    /// A null or empty id matches nothing, and only MDI windows are searched, not detached ones.
    /// </summary>
    public MdiWindow? FindWindowByChartId(string? chartId) =>
        string.IsNullOrEmpty(chartId) ? null : _windows.FirstOrDefault(w => w.ChartId == chartId);

    public MdiWindow? GetActiveWindow() => _activeWindow;

    public string? GetActiveMdiWindowId() => _activeWindow?.ChartId;

    public ChartTabViewModel? GetActiveChartTab() => _activeWindow?.ChartTab;

    public (string SymbolName, SymbolId SymbolId, int Timeframe)? GetActiveChartSymbolInfo()
    {
        var w = _activeWindow;
        if (w == null)
            return null;
        return (w.SymbolName, w.SymbolId, w.Timeframe);
    }

    /// <summary>
    /// Both list getters return a copy, so callers can change the result without touching the
    /// service's own list.
    /// </summary>
    public List<MdiWindow> GetMdiWindows() => _windows.ToList();

    public List<MdiWindow> GetAllMdiWindows() => _windows.ToList();

    public List<Window> GetExternalWindows() => _externalWindows.ToList();

    /// <summary>Lays the windows out in a cols x rows grid filling the chart area.</summary>
    public void ArrangeGrid(int cols, int rows)
    {
        // Nothing happens without a host, without windows, or with a grid size of zero or below.
        if (_host == null || _windows.Count == 0 || cols <= 0 || rows <= 0)
            return;
        // Bounds are captured only when tiling starts, so changing the grid size while tiled still
        // restores the layout from before tiling.
        if (!IsTiled)
        {
            _boundsBeforeTile.Clear();
            foreach (var w in _windows)
                _boundsBeforeTile[w] = w.NormalBounds;
        }
        IsTiled = true;
        _gridCols = cols;
        _gridRows = rows;
        TileCurrentGrid();
    }

    private int _gridCols = 1;
    private int _gridRows = 1;

    private void TileCurrentGrid()
    {
        if (_host == null)
            return;
        var area = _host.AreaSize;
        if (area.Width <= 0 || area.Height <= 0)
            return;
        // The grid gains columns until every window fits: a 2 x 2 grid with 5 windows becomes 3 x
        // 2, which leaves one cell empty.
        int cols = _gridCols, rows = _gridRows;
        while (cols * rows < _windows.Count)
            cols++;
        double cellW = area.Width / cols, cellH = area.Height / rows;
        // Cells fill row by row in opening order; with 3 columns, window index 4 goes to column 4
        // % 3 = 1, row 4 / 3 = 1.
        var ordered = _windows.OrderBy(w => w.DisplayOrder).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var w = ordered[i];
            // Each window is set to the Normal state before its cell bounds are applied.
            w.SetWindowState(MdiWindowState.Normal);
            w.SetBounds(new Rect((i % cols) * cellW, (i / cols) * cellH, cellW, cellH));
        }
    }

    public void ExitTileMode()
    {
        if (!IsTiled)
            return;
        // Windows with no captured entry, such as those opened while tiled, keep their tiled
        // bounds.
        IsTiled = false;
        foreach (var w in _windows)
        {
            if (_boundsBeforeTile.TryGetValue(w, out var b))
                w.SetBounds(b);
        }
        _boundsBeforeTile.Clear();
    }

    /// <summary>In multi-chart mode a tiled layout is kept tiled while windows open, close and the area resizes.</summary>
    public void SetMultiChartMode(bool enabled) => _multiChartMode = enabled;

    public List<MdiWindowStateDto> CollectWindowStates()
    {
        // One timestamp is used for the whole batch, so every DTO gets the same ModifiedAt.
        var now = DateTime.UtcNow;
        return _windows.Select(w =>
        {
            // NormalBounds are saved rather than current bounds, and DisplayOrder holds the
            // window's ZIndex, so restoring reopens windows in stacking order.
            var b = w.NormalBounds;
            return new MdiWindowStateDto
            {
                ChartId = w.ChartId,
                SymbolId = w.SymbolId,
                SymbolName = w.SymbolName,
                Timeframe = w.Timeframe,
                DisplayOrder = w.ZIndex,
                X = b.X,
                Y = b.Y,
                Width = b.Width,
                Height = b.Height,
                WindowState = w.WindowState.ToString(),
                CreatedAt = w.CreatedAt,
                ModifiedAt = now
            };
        }).ToList();
    }

    public List<DetachedWindowStateDto> CollectDetachedWindowStates()
    {
        var now = DateTime.UtcNow;
        var result = new List<DetachedWindowStateDto>();
        int order = 0;
        foreach (var external in _externalWindows)
        {
            // Only external windows tagged with a ChartTabViewModel are saved; others are skipped
            // without using up an order number.
            if (external.Tag is not ChartTabViewModel tab)
                continue;
            // MonitorIndex is the screen's position in Screens.All, or 0 when no screen is found;
            // in that case the monitor bounds are saved as zeros.
            var screen = external.Screens.ScreenFromWindow(external);
            var screens = external.Screens.All;
            result.Add(new DetachedWindowStateDto
            {
                ChartId = tab.TabId,
                SymbolId = tab.SymbolId,
                SymbolName = tab.SymbolName,
                Timeframe = tab.Timeframe,
                DisplayOrder = order++,
                X = external.Position.X,
                Y = external.Position.Y,
                Width = external.Width,
                Height = external.Height,
                WindowState = external.WindowState.ToString(),
                MonitorIndex = screen != null ? Math.Max(0, screens.ToList().IndexOf(screen)) : 0,
                MonitorX = screen?.Bounds.X ?? 0,
                MonitorY = screen?.Bounds.Y ?? 0,
                MonitorWidth = screen?.Bounds.Width ?? 0,
                MonitorHeight = screen?.Bounds.Height ?? 0,
                CreatedAt = now,
                ModifiedAt = now
            });
        }
        return result;
    }

    /// <summary>
    /// Reopens the saved chart windows in their saved order, places and sizes them, and reports each
    /// step to the restore overlay.
    /// </summary>
    public async Task RestoreMdiWindowsAsync(List<MdiWindowStateDto>? states)
    {
        // A null list restores nothing but still reports completion. States open in ascending
        // DisplayOrder, so the highest saved order opens last and ends up active.
        var list = (states ?? new List<MdiWindowStateDto>()).OrderBy(s => s.DisplayOrder).ToList();
        int step = 0;
        foreach (var state in list)
        {
            step++;
            // Progress is reported before the duplicate check, so skipped entries still advance
            // the count.
            WorkspaceRestoreManager.Instance.ReportProgress($"Restoring chart {state.SymbolName}", step, list.Count, state.SymbolName);
            // A chart that is already open under the same id is not opened twice.
            if (FindWindowByChartId(state.ChartId) != null)
                continue;
            try
            {
                var window = await OpenChartAsync(state.SymbolName, state.SymbolId, state.Timeframe,
                    string.IsNullOrEmpty(state.ChartId) ? null : state.ChartId);
                if (window == null)
                    continue;
                // Saved bounds replace the cascade placement only when both the width and the
                // height are positive.
                if (state.Width > 0 && state.Height > 0)
                    window.SetBounds(new Rect(state.X, state.Y, state.Width, state.Height));
                // Unparseable state text leaves the window in its default state.
                if (Enum.TryParse<MdiWindowState>(state.WindowState, out var ws))
                    window.SetWindowState(ws);
            }
            catch (Exception ex)
            {
                // A chart that fails to restore is logged and skipped, so the remaining charts are
                // still restored.
                Console.WriteLine($"[MdiChartService] Restoring {state.SymbolName} failed: {ex.Message}");
            }
            // The short delay between charts gives the UI thread a turn between windows.
            await Task.Delay(1);
        }
        WorkspaceRestoreManager.Instance.ReportCompleted();
    }

    public async Task RestoreDetachedWindowsAsync(List<DetachedWindowStateDto>? states)
    {
        // Each detached chart opens in the MDI area first and is then detached with its saved
        // rectangle. Unlike the MDI restore, there is no duplicate check and no progress report.
        foreach (var state in (states ?? new List<DetachedWindowStateDto>()).OrderBy(s => s.DisplayOrder))
        {
            try
            {
                var window = await OpenChartAsync(state.SymbolName, state.SymbolId, state.Timeframe,
                    string.IsNullOrEmpty(state.ChartId) ? null : state.ChartId);
                if (window == null)
                    continue;
                var external = Detach(window, new Rect(state.X, state.Y, state.Width, state.Height));
                // Unparseable state text leaves the external window in its default state.
                if (Enum.TryParse<WindowState>(state.WindowState, out var ws))
                    external.WindowState = ws;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MdiChartService] Restoring detached {state.SymbolName} failed: {ex.Message}");
            }
        }
    }
}
