/*
 * Builds a context menu on demand that lists every toolbar group of the view model, each with a
 * small vector icon and a check mark when the group is visible, then adds a Show / Hide All item
 * and a Customize item. ShowGeneralToolbarContextMenu drives the flow: it flattens the groups from
 * the DataContext rows, maps each id to a label and an icon through the two switch methods, and
 * wraps each pair into a MenuItem with CreateMenuItemWith3DIcon. Visibility state is shared with
 * the rest of the class through _groupVisibility and _allToolbarsVisible. The open menu is kept in
 * _activeContextMenu. Icons are 18 by 18 Canvas drawings that each menu item scales through a
 * Viewbox.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class ConfigurableToolbarView : UserControl
{
    // ═══════════════════════════════════════════════════════════
    // סרגל כלים כללי — context menu ידני עם אייקונים 3D צבועים
    // ═══════════════════════════════════════════════════════════
    private void ShowGeneralToolbarContextMenu(Control anchor)
    {
        // With no ToolbarConfigurationViewModel there are no rows to list, so nothing is built or
        // opened.
        if (DataContext is not ToolbarConfigurationViewModel toolbarViewModel)
            return;

        // Runs before _activeContextMenu is overwritten below, while that field still refers to
        // any earlier menu.
        CloseActiveContextMenu();

        // The menu is rebuilt on every call, so its items and check marks show group state as it
        // was when the menu opened.
        var menu = new ContextMenu
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#E0E0E0")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(4),
            FontFamily = new FontFamily("Manrope, Segoe UI"),
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.Parse("#1A1D26"))
        };

        // ── קבוצות ────────────────────────────────────────
        var allGroups = toolbarViewModel.Rows.SelectMany(r => r.Groups).ToList();
        // Groups from all rows appear in row order. Two groups with the same id in different rows
        // would give two items that share one _groupVisibility entry.
        foreach (var capturedGroup in allGroups)
        {
            // Copied into locals so each click lambda keeps its own group and id rather than
            // sharing the loop variable.
            string groupId = capturedGroup.Id;
            bool isVisible = capturedGroup.IsGroupVisible;
            // Seeds the shared dictionary with each listed id, so the Show / Hide All loop below
            // has every group's key to overwrite.
            _groupVisibility[groupId] = isVisible;

            // Ids with no mapping are shown as their raw id text.
            string groupName = GetGroupDisplayName(groupId);
            var icon3D = Build3DIconForGroup(groupId);

            // The check prefix is fixed text chosen at build time; it does not change while this
            // menu stays open.
            var item = CreateMenuItemWith3DIcon(groupName, isVisible ? "✓ " : "", icon3D,
                (_, _) =>
                {
                    // Reads the group's live flag at click time, not the isVisible captured at
                    // build time, so the click inverts whatever the state is then.
                    bool newVis = !capturedGroup.IsGroupVisible;
                    _groupVisibility[groupId] = newVis;
                    // The dictionary is updated before ToggleGroupVisibility runs, so both hold
                    // the same new value.
                    ToggleGroupVisibility(groupId, newVis);
                });

            menu.Items.Add(item);
        }

        // ── הפרדה ─────────────────────────────────────────
        menu.Items.Add(new Separator
        {
            Background = new SolidColorBrush(Color.Parse("#E8E8E8")),
            Height = 1,
            Margin = new Avalonia.Thickness(4, 3)
        });

        // ── הצג / הסתר הכל ────────────────────────────────
        _allToolbarsVisible = allGroups.All(g => g.IsGroupVisible);
        // The flag above comes from All, which returns true for an empty list, so with no groups
        // this item still shows a check mark.
        var toggleItem = CreateMenuItemWith3DIcon("Show / Hide All",
            _allToolbarsVisible ? "✓ " : "",
            Build3DIcon_ShowHide(),
            (_, _) =>
            {
                // Example: if all three groups were visible the flag is true, so a click sets it
                // to false, calls ToggleAllToolbars(false) and marks every dictionary entry false.
                _allToolbarsVisible = !_allToolbarsVisible;
                ToggleAllToolbars(_allToolbarsVisible);
                // Loops over a snapshot of the keys so the dictionary is not being enumerated
                // while its values are written.
                foreach (string gid in _groupVisibility.Keys.ToList())
                    _groupVisibility[gid] = _allToolbarsVisible;
            });

        menu.Items.Add(toggleItem);

        // ── הפרדה ─────────────────────────────────────────
        menu.Items.Add(new Separator
        {
            Background = new SolidColorBrush(Color.Parse("#E8E8E8")),
            Height = 1,
            Margin = new Avalonia.Thickness(4, 3)
        });

        // ── התאמה אישית ───────────────────────────────────
        var customizeItem = CreateMenuItemWith3DIcon("Customize...", "",
            Build3DIcon_Customize(),
            (_, _) => OpenCustomizeWindow());

        menu.Items.Add(customizeItem);

        // Stored before Open so the Closed handler and later calls can find this menu.
        _activeContextMenu = menu;
        // Clears the field only if it still points at this menu; a newer menu may already have
        // replaced it by the time this one closes.
        menu.Closed += (_, _) =>
        {
            if (_activeContextMenu == menu)
                _activeContextMenu = null;
        };
        // The menu is placed relative to the control that was passed in.
        menu.Open(anchor);
    }

    /// <summary>
    /// Maps known group ids to English labels; any other id falls through unchanged.
    /// </summary>
    private static string GetGroupDisplayName(string groupId) => groupId switch
    {
        "trading" => "Trading",
        "user" => "User Info",
        "userManagement" => "User Management",
        "sync" => "Sync Chart",
        "communication" => "Communication",
        "audio" => "Audio",
        "chartModels" => "Chart Models",
        "zoom" => "Zoom Tools",
        "chart" => "Chart Marker",
        "indicators" => "Indicators",
        "darvas" => "Darvas Boxes",
        "templates" => "Templates",
        "monitor" => "Monitoring",
        "appearance" => "Appearance",
        "cursorTools" => "Cursor Tools",
        "lines" => "Line Tools",
        "fibonacci" => "Drawing Tools",
        "timeframes" => "Time Frames",
        "chartShiftTools" => "Chart Shift / Auto Scroll",
        "calculator" => "Calculator",
        "website" => "WebTrader",
        "web" => "Web",
        "contact" => "Contact Us",
        "plugins" => "Plugins Manager",
        _ => groupId
    };

    // ═══════════════════════════════════════════════════════════
    // אייקונים 3D לכל קבוצה — גרדיאנט + גוון ייחודי
    // ═══════════════════════════════════════════════════════════
    private static Canvas Build3DIconForGroup(string groupId) => groupId switch
    {
        "timeframes" => Build3DIcon_TimeFrames(),
        "lines" or "cursorTools" => Build3DIcon_ToolsLine(),
        "chartModels" => Build3DIcon_ToolsChart(),
        "zoom" => Build3DIcon_ToolsChart(),
        "indicators" or "chart" or "fibonacci" => Build3DIcon_ToolsTechnical(),
        "trading" => BuildGroupIcon("#E8F5E9", "#C8E6C9", "#2E7D32", "#43A047"),
        "user" or "userManagement" => BuildGroupIcon("#E3F2FD", "#BBDEFB", "#1565C0", "#1E88E5"),
        "sync" => BuildGroupIcon("#E8EAF6", "#C5CAE9", "#283593", "#3949AB"),
        "communication" => BuildGroupIcon("#FFF3E0", "#FFE0B2", "#E65100", "#F57C00"),
        "audio" => BuildGroupIcon("#F3E5F5", "#E1BEE7", "#6A1B9A", "#8E24AA"),
        "darvas" => BuildGroupIcon("#E0F7FA", "#B2EBF2", "#00695C", "#00897B"),
        "templates" => BuildGroupIcon("#ECEFF1", "#CFD8DC", "#37474F", "#546E7A"),
        "monitor" => BuildGroupIcon("#E8F5E9", "#C8E6C9", "#1B5E20", "#2E7D32"),
        "appearance" => BuildGroupIcon("#FFF8E1", "#FFECB3", "#F57F17", "#FBC02D"),
        "chartShiftTools" => BuildGroupIcon("#E1F5FE", "#B3E5FC", "#01579B", "#0288D1"),
        "calculator" => BuildGroupIcon("#FCE4EC", "#F8BBD0", "#880E4F", "#C2185B"),
        "website" => BuildGroupIcon("#E0F2F1", "#B2DFDB", "#004D40", "#00796B"),
        "web" => BuildGroupIcon("#E0F2F1", "#B2DFDB", "#004D40", "#00796B"),
        "contact" => BuildGroupIcon("#F1F8E9", "#DCEDC8", "#33691E", "#558B2F"),
        "plugins" => BuildGroupIcon("#EDE7F6", "#D1C4E9", "#4527A0", "#5E35B1"),
        _ => BuildGroupIcon("#F5F5F5", "#E0E0E0", "#616161", "#757575"),
    };

    /// <summary>אייקון קבוצה — גרדיאנט רקע + מסגרת צבעונית + נקודת מרכז</summary>
    private static Canvas BuildGroupIcon(string bgColor1, string bgColor2, string borderColor, string dotColor)
    {
        // The 16 by 16 rectangle placed at offset 1 sits centred in this 18 by 18 canvas.
        var canvas = new Canvas { Width = 18, Height = 18 };

        var bg = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 16,
            Height = 16,
            RadiusX = 3,
            RadiusY = 3,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse(bgColor1), 0), new GradientStop(Color.Parse(bgColor2), 1) }
            },
            Stroke = new SolidColorBrush(Color.Parse(borderColor), 1),
            StrokeThickness = 1.2
        };
        Canvas.SetLeft(bg, 1); Canvas.SetTop(bg, 1);
        canvas.Children.Add(bg);

        // The 6-wide dot at offset 6 spans 6 to 12, so it is centred on the point (9, 9), the
        // middle of the canvas.
        var dot = new Avalonia.Controls.Shapes.Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.Parse(dotColor), 1) };
        Canvas.SetLeft(dot, 6); Canvas.SetTop(dot, 6);
        canvas.Children.Add(dot);

        return canvas;
    }

    // ═══════════════════════════════════════════════════════════
    // פריט תפריט עם אייקון 3D
    // ═══════════════════════════════════════════════════════════
    private MenuItem CreateMenuItemWith3DIcon(string title, string checkPrefix, Control icon,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> clickHandler)
    {
        // The first column is a fixed 22 units for the icon; the star column gives the title all
        // remaining width.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("22,*") };

        // The Viewbox scales the icon canvas to fit 18 by 18, whatever size the icon declares.
        var iconBox = new Viewbox
        {
            Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
        Grid.SetColumn(iconBox, 0);
        grid.Children.Add(iconBox);

        // Because the check prefix is put before the title, checked items have their text shifted
        // to the right of unchecked ones.
        var titleText = new TextBlock
        {
            Text = checkPrefix + title,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium,
            // The theme gives menu items their own foreground; the menu's dark text is set here so
            // it shows on the menu's white background in the dark theme too.
            Foreground = new SolidColorBrush(Color.Parse("#1A1D26"))
        };
        Grid.SetColumn(titleText, 1);
        grid.Children.Add(titleText);

        // The grid goes in as the Header, so icon and text render together in the header rather
        // than in a separate icon slot.
        var item = new MenuItem { Header = grid };
        // The caller's handler is attached directly; the menu item adds no click behaviour of its
        // own.
        item.Click += clickHandler;
        return item;
    }

    // ═══════════════════════════════════════════════════════════
    // אייקוני 3D
    // ═══════════════════════════════════════════════════════════

    /// <summary>אייקון 3D — מסגרות זמן (שעון)</summary>
    private static Canvas Build3DIcon_TimeFrames()
    {
        // Draws a clock face: a gradient circle, two hands and a hub dot, all within the 18-unit
        // canvas.
        var canvas = new Canvas { Width = 18, Height = 18 };

        var circle = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 16, Height = 16,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#E1E8FF"), 0), new GradientStop(Color.Parse("#C0D0F8"), 1) }
            },
            Stroke = new SolidColorBrush(Color.Parse("#4A6CF7"), 1), StrokeThickness = 1.5
        };
        // A 16-wide circle at offset 1 has its centre at (9, 9), the point where both hands start.
        Canvas.SetLeft(circle, 1); Canvas.SetTop(circle, 1);
        canvas.Children.Add(circle);

        // The longer hand runs 5 units straight up from the centre, and the second runs 4 units to
        // the right, drawn a little thinner.
        var hand1 = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(9, 9), EndPoint = new Point(9, 4),
            Stroke = new SolidColorBrush(Color.Parse("#3358D4"), 1), StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round
        };
        var hand2 = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(9, 9), EndPoint = new Point(13, 9),
            Stroke = new SolidColorBrush(Color.Parse("#4A6CF7"), 1), StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round
        };
        canvas.Children.Add(hand1);
        canvas.Children.Add(hand2);

        var center = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 2.5, Height = 2.5,
            Fill = new SolidColorBrush(Color.Parse("#3358D4"), 1)
        };
        // A 2.5-wide dot at 7.75 spans 7.75 to 10.25, which centres it on (9, 9) over the hands'
        // joint.
        Canvas.SetLeft(center, 7.75); Canvas.SetTop(center, 7.75);
        canvas.Children.Add(center);

        return canvas;
    }

    /// <summary>אייקון 3D — כלי ציור קווים (קו כתום וקו מקווקו)</summary>
    private static Canvas Build3DIcon_ToolsLine()
    {
        // Draws a rounded orange tile crossed by a solid diagonal line and a dashed horizontal
        // one.
        var canvas = new Canvas { Width = 18, Height = 18 };

        var bg = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 16, Height = 16, RadiusX = 3, RadiusY = 3,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#FFF0E0"), 0), new GradientStop(Color.Parse("#FFE0C0"), 1) }
            },
            Stroke = new SolidColorBrush(Color.Parse("#E8A040"), 1), StrokeThickness = 1.2
        };
        Canvas.SetLeft(bg, 1); Canvas.SetTop(bg, 1);
        canvas.Children.Add(bg);

        // Runs from lower left (4, 14) to upper right (14, 4), inside the tile's 1 to 17 bounds.
        var line = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(4, 14), EndPoint = new Point(14, 4),
            Stroke = new SolidColorBrush(Color.Parse("#D97706"), 1), StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round
        };
        canvas.Children.Add(line);

        // Crosses the tile at mid height y = 9 with a repeating 3-on, 2-off dash, drawn after the
        // diagonal so it sits on top.
        var line2 = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(3, 9), EndPoint = new Point(15, 9),
            Stroke = new SolidColorBrush(Color.Parse("#F59E0B"), 1), StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round, StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 }
        };
        canvas.Children.Add(line2);

        return canvas;
    }
}
