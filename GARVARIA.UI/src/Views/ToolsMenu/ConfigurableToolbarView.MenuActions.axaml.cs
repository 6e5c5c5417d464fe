/*
 * Builds small 18x18 vector icons as canvases of layered shapes (a green tile with two candles, a
 * purple tile with trend and dashed lines, an eye, a gear) and runs the toolbar menu actions on
 * the view model. The actions hide or show groups matched by id, or every group, across all rows,
 * and open a customize window. The icon builders are static and return a new control tree on each
 * call, so every menu item gets its own instance, since an Avalonia control can have only one
 * visual parent. Each action reads DataContext afresh and does nothing unless it is a
 * ToolbarConfigurationViewModel.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolsMenu;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class ConfigurableToolbarView : UserControl
{
    /// <summary>
    /// Draws a 16x16 rounded tile offset by 1, which leaves a one-unit margin inside the 18x18
    /// canvas for its 1.2 stroke. It then adds a teal and a red candle, each with a wick through
    /// its body's centre: the bar at left 4 with width 3 has its centre at x 5.5, the wick's x.
    /// </summary>
    private static Canvas Build3DIcon_ToolsChart()
    {
        var canvas = new Canvas { Width = 18, Height = 18 };
        var tile = new Rectangle { Width = 16, Height = 16, RadiusX = 3, RadiusY = 3 };
        // Relative points 0,0 to 1,1 run the gradient diagonally from top-left to bottom-right
        // whatever the tile size.
        var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        grad.GradientStops.Add(new GradientStop(Color.Parse("#E6FFE6"), 0));
        grad.GradientStops.Add(new GradientStop(Color.Parse("#C8F0C8"), 1));
        tile.Fill = grad;
        tile.Stroke = new SolidColorBrush(Color.Parse("#2EAD4B"));
        tile.StrokeThickness = 1.2;
        // Left and Top are attached properties; a shape without them sits at the canvas origin.
        Canvas.SetLeft(tile, 1); Canvas.SetTop(tile, 1);
        canvas.Children.Add(tile);
        //  Candle icon (bull bar teal, bear bar red)
        var bar1 = new Rectangle { Width = 3, Height = 6, Fill = new SolidColorBrush(Color.Parse("#089981")) };
        Canvas.SetLeft(bar1, 4); Canvas.SetTop(bar1, 5);
        canvas.Children.Add(bar1);
        // Children draw in insertion order, so the wick covers its bar. It spans y 3 to 13, past
        // the body's 5 to 11, giving the upper and lower shadows.
        var wick1 = new Line { StartPoint = new Point(5.5, 3), EndPoint = new Point(5.5, 13), Stroke = new SolidColorBrush(Color.Parse("#089981")), StrokeThickness = 1 };
        canvas.Children.Add(wick1);
        var bar2 = new Rectangle { Width = 3, Height = 5, Fill = new SolidColorBrush(Color.Parse("#F23645")) };
        Canvas.SetLeft(bar2, 10); Canvas.SetTop(bar2, 6);
        canvas.Children.Add(bar2);
        var wick2 = new Line { StartPoint = new Point(11.5, 4), EndPoint = new Point(11.5, 14), Stroke = new SolidColorBrush(Color.Parse("#F23645")), StrokeThickness = 1 };
        canvas.Children.Add(wick2);
        return canvas;
    }
    /// <summary>
    /// Same tile layout as the chart icon in purple tones, with a line rising from (3,14) to
    /// (15,4), two dashed levels and a marker dot.
    /// </summary>
    private static Canvas Build3DIcon_ToolsTechnical()
    {
        var canvas = new Canvas { Width = 18, Height = 18 };
        var tile = new Rectangle { Width = 16, Height = 16, RadiusX = 3, RadiusY = 3 };
        var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        grad.GradientStops.Add(new GradientStop(Color.Parse("#F0E6FF"), 0));
        grad.GradientStops.Add(new GradientStop(Color.Parse("#E0D0F8"), 1));
        tile.Fill = grad;
        tile.Stroke = new SolidColorBrush(Color.Parse("#7C5CE0"));
        tile.StrokeThickness = 1.2;
        Canvas.SetLeft(tile, 1); Canvas.SetTop(tile, 1);
        canvas.Children.Add(tile);
        //  Diagonal support/resistance line
        var diag = new Line { StartPoint = new Point(3, 14), EndPoint = new Point(15, 4), Stroke = new SolidColorBrush(Color.Parse("#7C5CE0")), StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round };
        canvas.Children.Add(diag);
        //  Horizontal dashed lines
        var hline1 = new Line { StartPoint = new Point(3, 7), EndPoint = new Point(15, 7), Stroke = new SolidColorBrush(Color.Parse("#9B7AE8")), StrokeThickness = 0.8, StrokeDashArray = new AvaloniaList<double>(2, 2) };
        canvas.Children.Add(hline1);
        var hline2 = new Line { StartPoint = new Point(3, 10.5), EndPoint = new Point(15, 10.5), Stroke = new SolidColorBrush(Color.Parse("#B098F0")), StrokeThickness = 0.8, StrokeDashArray = new AvaloniaList<double>(2, 2) };
        canvas.Children.Add(hline2);
        //  Marker dot
        var dot = new Ellipse { Width = 3, Height = 3, Fill = new SolidColorBrush(Color.Parse("#7C5CE0")) };
        // The 3-wide dot's centre lands at about (9.1, 9.5), near where the diagonal crosses x 9.1
        // (y about 8.9), so the dot reads as sitting on the line.
        Canvas.SetLeft(dot, 7.6); Canvas.SetTop(dot, 8);
        canvas.Children.Add(dot);
        return canvas;
    }
    /// <summary>
    /// Concentric eye: the 14x10 ellipse at (2,4) spans x 2 to 16 and y 4 to 14, centred on (9,9).
    /// The 6-wide iris at 6 and the 2.5-wide pupil at 7.75 share that centre, and the highlight is
    /// set up and left of it.
    /// </summary>
    private static Canvas Build3DIcon_ShowHide()
    {
        var canvas = new Canvas { Width = 18, Height = 18 };
        var eyeWhite = new Ellipse { Width = 14, Height = 10 };
        // Vertical gradient, lighter at the top of the eye than at the bottom.
        var gradEye = new LinearGradientBrush { StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative) };
        gradEye.GradientStops.Add(new GradientStop(Color.Parse("#E0F0FF"), 0));
        gradEye.GradientStops.Add(new GradientStop(Color.Parse("#B0D8F8"), 1));
        eyeWhite.Fill = gradEye;
        eyeWhite.Stroke = new SolidColorBrush(Color.Parse("#3388CC"));
        eyeWhite.StrokeThickness = 1.2;
        Canvas.SetLeft(eyeWhite, 2); Canvas.SetTop(eyeWhite, 4);
        canvas.Children.Add(eyeWhite);
        var iris = new Ellipse { Width = 6, Height = 6 };
        var gradIris = new RadialGradientBrush();
        gradIris.GradientStops.Add(new GradientStop(Color.Parse("#1A6BB5"), 0));
        gradIris.GradientStops.Add(new GradientStop(Color.Parse("#0D4880"), 1));
        iris.Fill = gradIris;
        Canvas.SetLeft(iris, 6); Canvas.SetTop(iris, 6);
        canvas.Children.Add(iris);
        var pupil = new Ellipse { Width = 2.5, Height = 2.5, Fill = new SolidColorBrush(Color.Parse("#0A1A30")) };
        Canvas.SetLeft(pupil, 7.75); Canvas.SetTop(pupil, 7.75);
        canvas.Children.Add(pupil);
        var highlight = new Ellipse { Width = 1.5, Height = 1.5, Fill = new SolidColorBrush(Color.Parse("#FFFFFF")) };
        Canvas.SetLeft(highlight, 7); Canvas.SetTop(highlight, 7);
        canvas.Children.Add(highlight);
        return canvas;
    }
    /// <summary>
    /// The 14-wide body circle at (2,2) is centred on (9,9) with radius 7; a blue centre dot and
    /// eight grey teeth go on top.
    /// </summary>
    private static Canvas Build3DIcon_Customize()
    {
        var canvas = new Canvas { Width = 18, Height = 18 };
        //  Gear / cog icon
        var outerCircle = new Ellipse { Width = 14, Height = 14 };
        var gradC = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        gradC.GradientStops.Add(new GradientStop(Color.Parse("#F0F0F0"), 0));
        gradC.GradientStops.Add(new GradientStop(Color.Parse("#D0D4DC"), 1));
        outerCircle.Fill = gradC;
        outerCircle.Stroke = new SolidColorBrush(Color.Parse("#888888"));
        outerCircle.StrokeThickness = 1.5;
        Canvas.SetLeft(outerCircle, 2); Canvas.SetTop(outerCircle, 2);
        canvas.Children.Add(outerCircle);
        //  Center dot
        var centerDot = new Ellipse { Width = 6, Height = 6 };
        var gradDot = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        gradDot.GradientStops.Add(new GradientStop(Color.Parse("#4A6CF7"), 0));
        gradDot.GradientStops.Add(new GradientStop(Color.Parse("#3358D4"), 1));
        centerDot.Fill = gradDot;
        Canvas.SetLeft(centerDot, 6); Canvas.SetTop(centerDot, 6);
        canvas.Children.Add(centerDot);
        //  Tooth-like bumps (8 small circles around edge)
        var toothFill = new SolidColorBrush(Color.Parse("#888888"));
        // Eight directions 45 degrees apart, one tooth each.
        double[] angles = { 0, 45, 90, 135, 180, 225, 270, 315 };
        foreach (var angle in angles)
        {
            double rad = angle * Math.PI / 180.0;
            // Canvas y grows downward, so 90 degrees lands at the bottom. At 0 degrees the centre
            // is (16.5, 9), half a unit outside the body's edge at 16, and the 2.5-wide tooth
            // spans 15.25 to 17.75, inside the canvas. At 45 degrees both offsets are about 5.30.
            double cx = 9 + Math.Cos(rad) * 7.5;
            double cy = 9 + Math.Sin(rad) * 7.5;
            var tooth = new Ellipse { Width = 2.5, Height = 2.5, Fill = toothFill };
            Canvas.SetLeft(tooth, cx - 1.25); Canvas.SetTop(tooth, cy - 1.25);
            canvas.Children.Add(tooth);
        }
        return canvas;
    }
    /// <summary>
    /// Visits every group in every row and updates each one whose id equals groupId by
    /// case-sensitive string equality, without stopping at the first match. An unknown id changes
    /// nothing.
    /// </summary>
    private void ToggleGroupVisibility(string groupId, bool isVisible)
    {
        // The as-cast yields null when DataContext is unset or of another type, which makes the
        // action a no-op.
        var vm = DataContext as ToolbarConfigurationViewModel;
        if (vm == null)
        {
            return;
        }
        int matched = 0;
        foreach (var row in vm.Rows)
        {
            foreach (var group in row.Groups)
            {
                if (group.Id == groupId)
                {
                    group.IsGroupVisible = isVisible;
                    matched++;
                }
            }
        }
    }
    /// <summary>
    /// Gives every group in every row the same visibility; with no rows or groups nothing changes.
    /// </summary>
    private void ToggleAllToolbars(bool isVisible)
    {
        var vm = DataContext as ToolbarConfigurationViewModel;
        if (vm == null)
        {
            return;
        }
        int count = 0;
        foreach (var row in vm.Rows)
        {
            foreach (var group in row.Groups)
            {
                group.IsGroupVisible = isVisible;
                count++;
            }
        }
    }
    /// <summary>
    /// Being async void, callers do not wait for the dialog to close and cannot observe its errors;
    /// the catch swallows any exception from creating or showing the window.
    /// </summary>
    private async void OpenCustomizeWindow()
    {
        var vm = DataContext as ToolbarConfigurationViewModel;
        if (vm == null)
        {
            return;
        }
        try
        {
            var win = new ToolbarCustomizeWindow(vm);
            // The cast gives null when the view is not attached to a tree or its top level is not
            // a Window.
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner != null)
            {
                // ShowDialog needs an owner and completes only when the window closes.
                await win.ShowDialog(owner);
            }
            else
            {
                // Without an owner window the customize window is shown through the pinning helper
                // instead of as a modal dialog.
                WindowPinningHelper.ShowPinnedToMain(win);
            }
        }
        catch (Exception)
        {
            /* silently ignore */
        }
    }
}
