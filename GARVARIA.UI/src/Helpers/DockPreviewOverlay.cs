using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dock.Model.Controls;
using Dock.Model.Core;
using DockControl = Dock.Avalonia.Controls.DockControl;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// While a floated panel is dragged, shows where it would dock in the main window: the area under
/// the pointer (Market Watch, Navigator, bottom pane or chart area) and the part of it (a side, or
/// the centre to join it as a tab). On release DockAtZone puts the panel there.
/// </summary>
public sealed class DockPreviewOverlay
{
    public static DockPreviewOverlay Instance { get; } = new();

    /// <summary>
    /// The four areas of the main layout a panel can be docked to, with the first zone of each
    /// area's five sub-zones (Top, Bottom, Left, Right, Center in that order).
    /// </summary>
    private static readonly (string DockId, DockZone First)[] Areas =
    {
        ("MarketWatchDock", DockZone.MW_Top),
        ("NavigatorBottomDock", DockZone.Nav_Top),
        ("BottomPane", DockZone.Bot_Top),
        ("MdiDock", DockZone.Mdi_Top)
    };

    private Window? _previewWindow;

    private DockPreviewOverlay()
    {
    }

    public DockZone CurrentZone { get; private set; } = DockZone.None;

    /// <summary>
    /// Finds the zone under <paramref name="screenPoint"/> and outlines it; outside every area the
    /// preview is hidden and the zone is None.
    /// </summary>
    public void UpdatePreview(PixelPoint screenPoint, string dockId)
    {
        var dockControl = FindMainDockControl();
        if (dockControl == null)
        {
            HidePreview();
            return;
        }

        foreach (var (areaId, first) in Areas)
        {
            var area = FindAreaControl(dockControl, areaId);
            if (area == null)
                continue;

            var topLeft = area.PointToScreen(new Point(0, 0));
            var scale = TopLevel.GetTopLevel(area)?.RenderScaling ?? 1.0;
            var width = area.Bounds.Width * scale;
            var height = area.Bounds.Height * scale;
            var x = (screenPoint.X - topLeft.X) / width;
            var y = (screenPoint.Y - topLeft.Y) / height;
            if (x < 0 || x > 1 || y < 0 || y > 1)
                continue;

            // The outer quarter on each side docks beside the area; the middle joins it.
            int sub = y < 0.25 ? 0 : y > 0.75 ? 1 : x < 0.25 ? 2 : x > 0.75 ? 3 : 4;
            CurrentZone = first + sub;

            var rect = sub switch
            {
                0 => new Rect(0, 0, width, height / 2),
                1 => new Rect(0, height / 2, width, height / 2),
                2 => new Rect(0, 0, width / 2, height),
                3 => new Rect(width / 2, 0, width / 2, height),
                _ => new Rect(0, 0, width, height)
            };
            ShowAt(new PixelRect(topLeft.X + (int)rect.X, topLeft.Y + (int)rect.Y,
                Math.Max(1, (int)rect.Width), Math.Max(1, (int)rect.Height)), scale);
            return;
        }

        HidePreview();
    }

    public void HidePreview()
    {
        CurrentZone = DockZone.None;
        _previewWindow?.Hide();
    }

    /// <summary>
    /// Docks <paramref name="dockable"/> at <paramref name="zone"/> of the main layout: the centre
    /// of a tool area adds it there as a tab, a side splits the area. When that fails and the
    /// panel's original owner is known, it goes back there instead.
    /// </summary>
    public bool DockAtZone(DockZone zone, IDockable dockable, string dockId, IDock? originalOwner, int originalIndex)
    {
        var dockControl = FindMainDockControl();
        var factory = dockControl?.Factory;
        if (factory == null || dockControl!.Layout == null || zone == DockZone.None)
            return false;

        var area = Areas.FirstOrDefault(a => zone >= a.First && zone <= a.First + 4);
        if (area.DockId == null)
            return false;
        int sub = zone - area.First;

        var target = FindDock(dockControl.Layout, area.DockId);
        if (target?.VisibleDockables == null)
            return false;

        try
        {
            if (dockable.Owner is IDock currentOwner)
                currentOwner.VisibleDockables?.Remove(dockable);

            if (sub == 4 && dockable is ITool && target is IToolDock)
            {
                target.VisibleDockables.Add(dockable);
                dockable.Owner = target;
                factory.SetActiveDockable(dockable);
                return true;
            }

            IDock toInsert;
            if (dockable is IDock dockableDock)
            {
                toInsert = dockableDock;
            }
            else
            {
                var toolDock = factory.CreateToolDock();
                toolDock.Id = dockId + "Dock";
                toolDock.VisibleDockables = factory.CreateList<IDockable>(dockable);
                toolDock.ActiveDockable = dockable;
                dockable.Owner = toolDock;
                toInsert = toolDock;
            }

            var operation = sub switch
            {
                0 => DockOperation.Top,
                1 => DockOperation.Bottom,
                2 => DockOperation.Left,
                3 => DockOperation.Right,
                _ => DockOperation.Fill
            };

            if (operation == DockOperation.Fill && target.Owner is IDock targetOwner && targetOwner.VisibleDockables != null)
            {
                // A whole dock dropped on the centre of another sits right after it.
                targetOwner.VisibleDockables.Insert(targetOwner.VisibleDockables.IndexOf(target) + 1, toInsert);
                toInsert.Owner = targetOwner;
            }
            else
            {
                factory.SplitToDock(target, toInsert, operation);
            }

            factory.InitDockable(toInsert, toInsert.Owner);
            return true;
        }
        catch (Exception)
        {
            if (originalOwner?.VisibleDockables == null)
                return false;
            if (!originalOwner.VisibleDockables.Contains(dockable))
                originalOwner.VisibleDockables.Insert(Math.Clamp(originalIndex, 0, originalOwner.VisibleDockables.Count), dockable);
            dockable.Owner = originalOwner;
            return true;
        }
    }

    private void ShowAt(PixelRect rect, double scale)
    {
        _previewWindow ??= new Window
        {
            SystemDecorations = SystemDecorations.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            CanResize = false,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.Parse("#402F81F7")),
            Content = new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#FF2F81F7")),
                BorderThickness = new Thickness(2)
            }
        };

        _previewWindow.Position = rect.Position;
        _previewWindow.Width = rect.Width / scale;
        _previewWindow.Height = rect.Height / scale;
        if (!_previewWindow.IsVisible)
            _previewWindow.Show();
    }

    private static DockControl? FindMainDockControl()
    {
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        return mainWindow?.GetVisualDescendants().OfType<DockControl>().FirstOrDefault(d => d.Name == "DockControl")
               ?? mainWindow?.GetVisualDescendants().OfType<DockControl>().FirstOrDefault();
    }

    /// <summary>
    /// The control that shows the dock with this id: the outermost control whose data is that dock.
    /// </summary>
    private static Control? FindAreaControl(DockControl dockControl, string dockId) =>
        dockControl.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.IsEffectivelyVisible && c.DataContext is IDock dock && dock.Id == dockId && c.Bounds.Width > 0);

    private static IDock? FindDock(IDockable dockable, string id)
    {
        if (dockable is IDock dock)
        {
            if (dock.Id == id)
                return dock;
            if (dock.VisibleDockables != null)
            {
                foreach (var child in dock.VisibleDockables)
                {
                    if (FindDock(child, id) is { } found)
                        return found;
                }
            }
        }
        return null;
    }
}
