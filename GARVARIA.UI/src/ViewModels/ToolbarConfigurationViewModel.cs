/*
 * Loads the toolbar layout from ToolbarConfigurationService into Rows and keeps the timeframe,
 * chart-type and mouse-mode selections in step with the chart. The constructor subscribes to the
 * chart's deselect event, to MDI active-window changes and to the chart controller, then starts
 * LoadConfigurationAsync without awaiting it. Each load rebuilds Rows and wires click handlers. A
 * timeframe click looks up its period in maps built from TimeframeManagerWindow.AllTimeframes and
 * sends the matching action through ChartToolbarBridge. For 500 ms after such a click, a flag
 * makes the handler ignore active-window changes, so they cannot reset the selection the click
 * just made. SaveConfigurationAsync turns Rows back into a model and writes it to
 * toolbar-config.json.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Services;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Services;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.Views.ToolWindow.Chart;
using System.Collections.ObjectModel;

namespace GARVARIA.UI.ViewModels;

public partial class ToolbarConfigurationViewModel : ObservableObject
{
    private readonly ChartViewModel _chartViewModel;
    private readonly ToolbarConfigurationService _configService;
    /// <summary>
    /// True from a timeframe click until 500 ms later; while it is set, OnActiveWindowChanged
    /// returns at once.
    /// </summary>
    private bool _isChangingTimeframe;
    /// <summary>
    /// Points to the one item this class has marked with IsLastClicked, or is null when none is
    /// marked.
    /// </summary>
    private ToolbarItemViewModel? _lastClickedItem;
    /// <summary>
    /// RebuildTimeframeMappings clears and refills these three maps together: item id to period,
    /// period to item id, and period to chart action. If two timeframes share a period, the later
    /// one wins in the period-keyed maps.
    /// </summary>
    private Dictionary<int, ChartToolbarAction> _periodToAction = new();

    private Dictionary<int, string> _reverseTimeframeMapping = new();

    private Dictionary<string, int> _timeframeMapping = new();

    public ToolbarConfigurationViewModel(ToolbarConfigurationService configService,
        ChartViewModel chartViewModel)
    {
        ArgumentNullException.ThrowIfNull(configService);
        ArgumentNullException.ThrowIfNull(chartViewModel);

        _configService = configService;
        _chartViewModel = chartViewModel;

        _chartViewModel.OnDeselectToolbarItems += DeselectAllItems;
        MdiChartService.Instance.ActiveWindowChanged += OnActiveWindowChanged;

        SubscribeToChartController();

        // This call is not awaited, so the constructor returns before Rows is filled. Any failure
        // is swallowed inside LoadConfigurationAsync.
        LoadConfigurationAsync();
    }

    public ChartViewModel ChartViewModelRef => _chartViewModel;

    public event Action<int>? OnTimeframeChanged;

    public int CurrentTimeframe { get; private set; } = 1;

    public ObservableCollection<ToolbarRowViewModel> Rows { get; } = new();

    public void SetTimeframe(int timeframe)
    {
        // The early return skips the highlight refresh when the value is unchanged. For example,
        // SetTimeframe(1) right after construction does nothing, because CurrentTimeframe starts
        // at 1.
        if (CurrentTimeframe == timeframe)
            return;

        CurrentTimeframe = timeframe;

        // If the period has no item id, CurrentTimeframe still changes but the highlight stays
        // where it was.
        if (_reverseTimeframeMapping.TryGetValue(timeframe, out var timeframeId))
        {
            var timeframeGroup = Rows.SelectMany(r => r.Groups).FirstOrDefault(g => g.Id == "timeframes");
            if (timeframeGroup != null)
                foreach (var item in timeframeGroup.Items)
                    item.IsSelected = item.Id == timeframeId;
        }
    }

    private void OnActiveWindowChanged(object? sender, MdiWindow? activeWindow)
    {
        if (_isChangingTimeframe)
            return;
        if (activeWindow == null)
            return;

        // The timeframe is read from the service's active chart tab; the activeWindow argument is
        // used only to rule out null.
        var chartTab = MdiChartService.Instance.GetActiveChartTab();
        if (chartTab == null)
            return;

        SetTimeframe(chartTab.Timeframe);
    }

    /// <summary>
    /// Subscribing with -= before += lets this run on every load, or from outside, without
    /// attaching the click handler twice to the same item.
    /// </summary>
    public void RebuildTimeframeMappings()
    {
        _timeframeMapping.Clear();
        _reverseTimeframeMapping.Clear();
        _periodToAction.Clear();

        foreach (var tf in TimeframeManagerWindow.AllTimeframes)
        {
            _timeframeMapping[tf.Id] = tf.Period;
            _reverseTimeframeMapping[tf.Period] = tf.Id;
            _periodToAction[tf.Period] = tf.Action;
        }

        var timeframeGroup = Rows.SelectMany(r => r.Groups).FirstOrDefault(g => g.Id == "timeframes");
        if (timeframeGroup == null)
            return;

        foreach (var item in timeframeGroup.Items)
        {
            item.OnClick -= OnTimeframeItemClicked;
            item.OnClick += OnTimeframeItemClicked;
        }
    }

    /// <summary>
    /// Highlights the active chart's timeframe (the current one when no chart is open) on every
    /// load and leaves the chart alone.
    /// </summary>
    private void SetupTimeframeLogic()
    {
        // The mappings are rebuilt first, so the reverse lookup below sees the current timeframe
        // list.
        RebuildTimeframeMappings();

        var timeframeGroup = Rows.SelectMany(r => r.Groups).FirstOrDefault(g => g.Id == "timeframes");
        if (timeframeGroup == null)
            return;

        // When no chart tab is active, the stored CurrentTimeframe is used instead.
        var timeframe = MdiChartService.Instance.GetActiveChartTab()?.Timeframe ?? CurrentTimeframe;
        var defaultItem = _reverseTimeframeMapping.TryGetValue(timeframe, out var timeframeId)
            ? timeframeGroup.Items.FirstOrDefault(i => i.Id == timeframeId)
            : null;
        // If no item matches the period, both the highlight and CurrentTimeframe are left
        // unchanged.
        if (defaultItem != null)
        {
            foreach (var item in timeframeGroup.Items)
                item.IsSelected = false;
            defaultItem.IsSelected = true;
            CurrentTimeframe = timeframe;
        }
    }

    /// <summary>
    /// The steps run in this order: set the group highlight, update CurrentTimeframe, raise
    /// OnTimeframeChanged, send the chart action, then hold the flag for 500 ms. An item id missing
    /// from the map does nothing at all.
    /// </summary>
    private async void OnTimeframeItemClicked(ToolbarItemViewModel item)
    {
        if (_timeframeMapping.TryGetValue(item.Id, out var timeframe))
        {
            _isChangingTimeframe = true;

            var timeframeGroup = Rows.SelectMany(r => r.Groups).FirstOrDefault(g => g.Id == "timeframes");
            if (timeframeGroup != null)
                foreach (var timeframeItem in timeframeGroup.Items)
                    timeframeItem.IsSelected = timeframeItem.Id == item.Id;

            CurrentTimeframe = timeframe;
            OnTimeframeChanged?.Invoke(timeframe);

            UpdateActiveChartTimeframe(timeframe);

            try
            {
                // The finally block clears the flag even if the delay is cancelled or throws.
                await Task.Delay(500);
            }
            finally
            {
                _isChangingTimeframe = false;
            }
        }
    }

    /// <summary>
    /// A period with no mapped action sends nothing. Exceptions from the bridge are caught here, so
    /// they never reach the async void click handler.
    /// </summary>
    private void UpdateActiveChartTimeframe(int timeframe)
    {
        try
        {
            _reverseTimeframeMapping.TryGetValue(timeframe, out var timeframeId);

            if (_periodToAction.TryGetValue(timeframe, out var action))
            {
                ChartToolbarBridge.Instance.SendToolbarAction(action, null);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The candlestick item becomes the default selection on each load. If there is no candlestick
    /// item, whatever selection the items already have is kept.
    /// </summary>
    private void SetupChartTypeLogic()
    {
        var chartTypeItems = Rows
            .SelectMany(r => r.Groups)
            .SelectMany(g => g.Items)
            .Where(i => i.Id == "barChart" || i.Id == "candleStick" || i.Id == "lineChart")
            .ToList();

        if (chartTypeItems.Count == 0)
            return;

        foreach (var item in chartTypeItems)
        {
            item.OnClick -= OnChartTypeItemClicked;
            item.OnClick += OnChartTypeItemClicked;
        }

        var candleStickItem = chartTypeItems.FirstOrDefault(i => i.Id == "candleStick");
        if (candleStickItem != null)
        {
            foreach (var item in chartTypeItems)
                item.IsSelected = false;

            candleStickItem.IsSelected = true;
        }
    }

    /// <summary>
    /// The three chart-type ids act as one exclusive set across all rows and groups, not only
    /// within the clicked item's group.
    /// </summary>
    private void OnChartTypeItemClicked(ToolbarItemViewModel item)
    {
        var chartTypeItems = Rows
            .SelectMany(r => r.Groups)
            .SelectMany(g => g.Items)
            .Where(i => i.Id == "barChart" || i.Id == "candleStick" || i.Id == "lineChart")
            .ToList();

        foreach (var chartItem in chartTypeItems)
            chartItem.IsSelected = chartItem.Id == item.Id;
    }

    /// <summary>
    /// Ids are compared with ==, which is case-sensitive. Cursor becomes the default on each load
    /// when it is present.
    /// </summary>
    private void SetupMouseModeLogic()
    {
        var mouseModeItems = Rows
            .SelectMany(r => r.Groups)
            .SelectMany(g => g.Items)
            .Where(i => i.Id == "cursor" || i.Id == "crossHair")
            .ToList();

        if (mouseModeItems.Count == 0)
            return;

        foreach (var item in mouseModeItems)
        {
            item.OnClick -= OnMouseModeItemClicked;
            item.OnClick += OnMouseModeItemClicked;
        }

        var cursorItem = mouseModeItems.FirstOrDefault(i => i.Id == "cursor");
        if (cursorItem != null)
        {
            foreach (var item in mouseModeItems)
                item.IsSelected = false;

            cursorItem.IsSelected = true;
        }
    }

    private void OnMouseModeItemClicked(ToolbarItemViewModel item)
    {
        var mouseModeItems = Rows
            .SelectMany(r => r.Groups)
            .SelectMany(g => g.Items)
            .Where(i => i.Id == "cursor" || i.Id == "crossHair")
            .ToList();

        foreach (var modeItem in mouseModeItems)
            modeItem.IsSelected = modeItem.Id == item.Id;
    }

    /// <summary>
    /// Passing an id outside the two mouse-mode ids clears both of them.
    /// </summary>
    public void SetMouseModeActive(string itemId)
    {
        var mouseModeItems = Rows
            .SelectMany(r => r.Groups)
            .SelectMany(g => g.Items)
            .Where(i => i.Id == "cursor" || i.Id == "crossHair")
            .ToList();

        foreach (var item in mouseModeItems)
            item.IsSelected = item.Id == itemId;
    }

    /// <summary>
    /// Turns a command name into a DrawingMode member name. Unknown names pass through unchanged,
    /// so a command already named after a mode still parses. For example, "AddCircle" and
    /// "AddEllipse" both give "Ellipse", and null gives "".
    /// </summary>
    private static string MapCommandToDrawingMode(string commandName)
    {
        if (string.IsNullOrEmpty(commandName))
            return commandName ?? "";

        return commandName switch
        {
            "HorizontalLineRequested" => nameof(DrawingMode.HorizontalLine),
            "VerticalLineRequested" => nameof(DrawingMode.VerticalLine),
            "TrendLineRequested" => nameof(DrawingMode.TrendLine),
            "ArrowedLineRequested" => nameof(DrawingMode.ArrowedLine),
            "FibonacciRetracementRequested" => nameof(DrawingMode.FibonacciRetracement),
            "FibonacciProjectionRequested" => nameof(DrawingMode.FibonacciProjection),
            "FibonacciChannelRequested" => nameof(DrawingMode.FibonacciChannel),
            "FibonacciFanRequested" => nameof(DrawingMode.FibonacciFan),
            "AddTriangle" => nameof(DrawingMode.Triangle),
            "AddRectangle" => nameof(DrawingMode.Rectangle),
            "AddCircle" or "AddEllipse" => nameof(DrawingMode.Ellipse),
            _ => commandName
        };
    }

    /// <summary>
    /// Lets the drawing-mode changes of the chart controller move the toolbar's selection
    /// (ToolbarConfigurationViewModel.ChartController.cs).
    /// </summary>
    partial void SubscribeToChartController();

    /// <summary>
    /// Items whose command maps to no DrawingMode are left as they are, so their own highlight
    /// is kept when the drawing mode changes.
    /// </summary>
    private void UpdateSelectionState(DrawingMode newMode)
    {
        // Timeframe items and independent toggles are excluded. An item with command
        // "AddRectangle" ends up selected exactly when newMode is Rectangle.
        foreach (var row in Rows)
            foreach (var group in row.Groups)
                foreach (var item in group.Items)
                    if (item.IsSelectable && !item.IsTimeframeItem && !item.IsIndependentToggle)
                    {
                        var mappedCommand = MapCommandToDrawingMode(item.CommandName);
                        if (!Enum.TryParse<DrawingMode>(mappedCommand, out var itemDrawingMode))
                            continue;
                        item.IsSelected = itemDrawingMode == newMode;
                    }
    }

    /// <summary>
    /// Clears every selected item that is selectable, except timeframe items and independent
    /// toggles. This includes chart-type and mouse-mode items whenever they are selectable.
    /// </summary>
    private void DeselectAllItems()
    {
        foreach (var row in Rows)
            foreach (var group in row.Groups)
                foreach (var item in group.Items)
                    if (item.IsSelectable && item.IsSelected && !item.IsTimeframeItem && !item.IsIndependentToggle)
                        item.IsSelected = false;
    }

    /// <summary>
    /// A null or empty configuration clears Rows and skips the setup calls. Every exception is
    /// swallowed, so the returned task completes normally even when loading fails.
    /// </summary>
    public async Task LoadConfigurationAsync()
    {
        try
        {
            var config = await _configService.GetConfigurationAsync();

            if (config?.Rows == null || config.Rows.Count == 0)
            {
                Rows.Clear();
                return;
            }

            Rows.Clear();
            // Rows are added in ascending Order, and each row builds its own groups and items from
            // the model.
            foreach (var rowModel in config.Rows.OrderBy(r => r.Order))
            {
                var row = new ToolbarRowViewModel(rowModel, _chartViewModel);
                Rows.Add(row);
            }

            // The setup calls depend on Rows being filled. Timeframe setup also rebuilds the
            // timeframe mappings that the click handlers read.
            SetupTimeframeLogic();
            SetupChartTypeLogic();
            SetupMouseModeLogic();
            SetupLastClickedTracking();
        }
        catch (Exception)
        {
        }
    }

    public async Task ResetToDefaultAsync()
    {
        await _configService.ResetToDefaultAsync("toolbar-config.json");

        // The reload changes Rows, so it runs on Avalonia's UI thread. When the caller is already
        // on that thread, the reload is awaited directly.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            await LoadConfigurationAsync();
        else
        {
            // RunContinuationsAsynchronously stops the awaiting caller from resuming inline inside
            // the posted callback. Any exception from the reload is passed back through this task.
            var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    await LoadConfigurationAsync();
                    completion.SetResult(null);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            await completion.Task;
        }
    }

    /// <summary>
    /// Every item is wired, including group-type items; OnAnyItemClicked filters those out.
    /// </summary>
    private void SetupLastClickedTracking()
    {
        var allItems = Rows.SelectMany(r => r.Groups).SelectMany(g => g.Items).ToList();
        foreach (var item in allItems)
        {
            item.OnClick -= OnAnyItemClicked;
            item.OnClick += OnAnyItemClicked;
        }
    }

    /// <summary>
    /// For example, clicking item A and then item B clears A's mark and sets B's. An independent
    /// toggle keeps the mark only while IsSelected is true at the time this handler runs.
    /// </summary>
    private void OnAnyItemClicked(ToolbarItemViewModel clickedItem)
    {
        if (clickedItem.Type == Domain.Models.Toolbar.ToolbarItemType.Group)
            return;

        if (_lastClickedItem != null && _lastClickedItem != clickedItem)
            _lastClickedItem.IsLastClicked = false;

        if (clickedItem.IsIndependentToggle)
        {
            clickedItem.IsLastClicked = clickedItem.IsSelected;
            _lastClickedItem = clickedItem.IsSelected ? clickedItem : null;
        }
        else
        {
            clickedItem.IsLastClicked = true;
            _lastClickedItem = clickedItem;
        }
    }

    /// <summary>
    /// Version, name and description are fixed values. Unlike loading, a save failure is rethrown
    /// to the caller.
    /// </summary>
    public async Task SaveConfigurationAsync()
    {
        try
        {
            var config = new Domain.Models.Toolbar.ToolbarConfiguration
            {
                Version = "1.0",
                Name = "Main Toolbar",
                Description = "Primary trading platform toolbar",
                Rows = Rows.Select(r => r.ToModel()).ToList()
            };

            await _configService.SaveConfigurationAsync(config, "toolbar-config.json");
        }
        catch (Exception)
        {
            throw;
        }
    }
}
