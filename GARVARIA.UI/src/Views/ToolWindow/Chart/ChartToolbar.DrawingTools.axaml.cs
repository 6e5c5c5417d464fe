/*
 * Turns chart toolbar clicks into chart commands and keeps the buttons' highlight state in step.
 * Most drawing-tool handlers first update their button through ToggleActiveToolButton, then raise
 * their own public event, then pass a ChartToolbarAction to SendChartTypeAction. The object-menu
 * handlers skip the highlight and the event and only pass the action on. SetActiveToolButton and
 * SetActiveChartType each clear the "active" class from a group of buttons before setting it on
 * one, so at most one button per group keeps the class.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

public partial class ChartToolbar : UserControl
{
    /// <summary>
    /// Passing null clears every toolbar highlight. Only buttons that are currently visual
    /// descendants of this toolbar are searched, so a button that is not attached to the visual
    /// tree keeps whatever classes it already has.
    /// </summary>
    public void SetActiveToolButton(Button? activeButton)
    {
        var allButtons = this.GetVisualDescendants().OfType<Button>();
        foreach (var b in allButtons)
        {
            // Only buttons styled as toolbar buttons, with the toolbar-btn or toolbar-btn-text
            // class, lose "active" here. Any other descendant button keeps it.
            if (b.Classes.Contains("toolbar-btn") || b.Classes.Contains("toolbar-btn-text"))
            {
                b.Classes.Remove("active");
            }
        }

        // The check stops a second "active" entry from being added to a button that already has
        // one.
        if (activeButton != null && !activeButton.Classes.Contains("active"))
        {
            activeButton.Classes.Add("active");
        }
    }

    /// <summary>
    /// 根据图表类型高亮工具栏按钮（K线/柱状/线形/面积）
    /// </summary>
    public void SetActiveChartType(ChartDisplayType chartType)
    {
        // 先清除所有按钮的高亮
        var chartTypeButtons = new[] { CandleChartButton, BarChartButton, LineChartButton, AreaChartButton, HeikinAshiChartButton };
        // Every chart-type button is reset, not just the previously selected one, so no record of
        // the last choice is needed.
        foreach (var btn in chartTypeButtons)
        {
            btn.Classes.Remove("active");
            // Unselected chart types are dimmed to 0.7 and the chosen one is set back to 1.0. For
            // example, switching from Line to Bar drops the Line button to 0.7 without "active"
            // and raises the Bar button to 1.0 with "active".
            btn.Opacity = 0.7;
        }

        // 高亮当前选中的按钮
        Button active = chartType switch
        {
            ChartDisplayType.Candlestick => CandleChartButton,
            ChartDisplayType.Bar => BarChartButton,
            ChartDisplayType.Line => LineChartButton,
            ChartDisplayType.Area => AreaChartButton,
            ChartDisplayType.HeikinAshi => HeikinAshiChartButton,
            _ => CandleChartButton
        };
        // The switch falls back to the candlestick button for any enum value it does not list, so
        // one button is always highlighted.
        if (!active.Classes.Contains("active"))
            active.Classes.Add("active");
        active.Opacity = 1.0;
    }

    void OnMenuSaveTemplateClick(object? sender, RoutedEventArgs e) // [重构] 改为TemplateManagerWindow
    {
        // Any exception from opening the window is swallowed, so a failed open ends the click
        // silently and nothing propagates out of the menu handler.
        try
        {
            GARVARIA.UI.Services.TradingWindowManager.Instance.ShowTemplateManagerWindow();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Save, load and manage all open the same template manager window.
    /// </summary>
    void OnMenuLoadTemplateClick(object? sender, RoutedEventArgs e) // [重构] 改为TemplateManagerWindow
    {
        try
        {
            GARVARIA.UI.Services.TradingWindowManager.Instance.ShowTemplateManagerWindow();
        }
        catch (Exception) { }
    }

    void OnMenuManageTemplatesClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            GARVARIA.UI.Services.TradingWindowManager.Instance.ShowTemplateManagerWindow();
        }
        catch (Exception) { }
    }

    void OnNewPositionButtonClick(object? sender, RoutedEventArgs e)
    {
        // The event is raised before the action is sent, so event subscribers run before
        // SendChartTypeAction.
        NewPositionClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.NewPosition);
    }

    void OnNewOrderButtonClick(object? sender, RoutedEventArgs e)
    {
        NewOrderClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.NewOrder);
    }

    void OnCursorToolButtonClick(object? sender, RoutedEventArgs e)
    {
        // Cursor mode clears every tool highlight through SetActiveToolButton(null) instead of
        // toggling a button, so no drawing tool stays marked.
        SetActiveToolButton(null);
        CursorToolClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.Mouse);
    }

    void OnCrosshairToolButtonClick(object? sender, RoutedEventArgs e)
    {
        // Drawing tools go through ToggleActiveToolButton rather than SetActiveToolButton, so what
        // a repeated click on the same tool does depends on that helper.
        ToggleActiveToolButton(CrosshairToolButton);
        CrosshairToolClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.Crosshair);
    }

    void OnTrendLineButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(TrendLineButton);
        TrendLineClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.TrendLine);
    }

    void OnHorizontalLineButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(HorizontalLineButton);
        HorizontalLineClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.HorizontalLine);
    }

    void OnVerticalLineButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(VerticalLineButton);
        VerticalLineClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.VerticalLine);
    }

    void OnRayLineButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(RayLineButton);
        RayLineClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.Ray);
    }

    void OnFibonacciRetracementButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(FibonacciRetracementButton);
        FibonacciRetracementClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.FibonacciRetracement);
    }

    void OnFibonacciFanButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(FibonacciFanButton);
        FibonacciFanClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.FibonacciFan);
    }

    void OnPenToolButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(PenToolButton);
        PenToolClicked?.Invoke(this, EventArgs.Empty);
        // The pen button maps to the FreeHand action.
        SendChartTypeAction(ChartToolbarAction.FreeHand);
    }

    void OnTextToolButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(TextToolButton);
        TextToolClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.AddText);
    }

    void OnAddLabelButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(AddLabelButton);
        AddLabelClicked?.Invoke(this, EventArgs.Empty);
        SendChartTypeAction(ChartToolbarAction.AddLabel);
    }

    void OnAddPriceLabelButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(AddPriceLabelButton);
        AddPriceLabelClicked?.Invoke(this, EventArgs.Empty);
        // The price-label button sends the same AddLabel action as the label button. Only the
        // event raised, AddPriceLabelClicked, tells the two apart.
        SendChartTypeAction(ChartToolbarAction.AddLabel);
    }

    void OnStickyNoteButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(StickyNoteButton);
        StickyNoteClicked?.Invoke(this, EventArgs.Empty);
        // The sticky note shares the AddText action with the text tool, and its separate event is
        // the only difference.
        SendChartTypeAction(ChartToolbarAction.AddText);
    }

    void OnAddObjectButtonClick(object? sender, RoutedEventArgs e)
    {
        // Adding an object only raises the event. It sends no action and changes no highlight.
        AddObjectClicked?.Invoke(this, EventArgs.Empty);
    }

    void OnObjRectangleClick(object? sender, RoutedEventArgs e)
    {
        // Object-menu entries like this one send their action only, with no highlight change and
        // no event.
        SendChartTypeAction(ChartToolbarAction.Rectangle);
    }

    void OnObjEllipseClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.Ellipse);
    }

    void OnObjTriangleClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.Triangle);
    }

    void OnObjCycleLineClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.CycleLine);
    }

    void OnObjAndrewsPitchforkClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.AndrewsPitchfork);
    }

    void OnObjGannLineClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.GannLine);
    }

    void OnObjTrendlineByAngleClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.TrendlineByAngle);
    }

    void OnObjStandardDeviationChannelClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.StandardDeviationChannel);
    }

    void OnObjLinearRegressionChannelClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.LinearRegressionChannel);
    }

    void OnObjFibRetracementClick(object? sender, RoutedEventArgs e)
    {
        // This sends the same FibonacciRetracement action as the toolbar button, but it leaves the
        // highlights unchanged and raises no event.
        SendChartTypeAction(ChartToolbarAction.FibonacciRetracement);
    }

    void OnObjFibProjectionClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.FibonacciProjection);
    }

    void OnObjFibChannelClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.FibonacciChannel);
    }

    void OnObjFibFanClick(object? sender, RoutedEventArgs e)
    {
        // This shares the FibonacciFan action with the fan toolbar button, without that button's
        // highlight or event.
        SendChartTypeAction(ChartToolbarAction.FibonacciFan);
    }

    void OnObjFibArcsClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.FibonacciArcs);
    }

    void OnObjFibTimeZoneClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.FibonacciTimeZone);
    }

    void OnObjElliottMotiveClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.ElliottMotive);
    }

    void OnObjElliottCorrectiveClick(object? sender, RoutedEventArgs e)
    {
        // The corrective entry maps to ElliottCorrectiveWave.
        SendChartTypeAction(ChartToolbarAction.ElliottCorrectiveWave);
    }

    void OnObjChartMarkerClick(object? sender, RoutedEventArgs e)
    {
        SendChartTypeAction(ChartToolbarAction.ChartMarker);
    }

    void OnObjAddTextClick(object? sender, RoutedEventArgs e)
    {
        // This sends the same AddText action as the text and sticky-note buttons, without their
        // events.
        SendChartTypeAction(ChartToolbarAction.AddText);
    }

    void OnObjAddLabelClick(object? sender, RoutedEventArgs e)
    {
        // This sends the same AddLabel action as both label buttons, without their events.
        SendChartTypeAction(ChartToolbarAction.AddLabel);
    }

    void OnArrowToolButtonClick(object? sender, RoutedEventArgs e)
    {
        ToggleActiveToolButton(ArrowToolButton);
        ArrowToolClicked?.Invoke(this, EventArgs.Empty);
        // The arrow tool is sent as ArrowedLine, after its button is updated and ArrowToolClicked
        // is raised.
        SendChartTypeAction(ChartToolbarAction.ArrowedLine);
    }
}
