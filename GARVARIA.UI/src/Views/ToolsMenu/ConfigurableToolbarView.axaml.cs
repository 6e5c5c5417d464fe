/*
 * Lets the user rearrange toolbar groups by dragging them within a row, across rows or into a new
 * row. It also offers right-click menus, with a separate menu for the group whose Id is
 * "timeframes". Pointer handlers set up in the constructor drive a drag state held in private
 * fields. A press arms the drag and captures the pointer; moves past a small threshold start a
 * bitmap ghost in the overlay layer and reorder the view-model collections live; release creates a
 * new row or marks the configuration as changed. Groups are found by walking the visual tree to a
 * Border with the "ToolbarGroup" class and reading its DataContext, while rows are found by
 * searching the ToolbarConfigurationViewModel's Rows.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using GARVARIA.UI.ViewModels;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GARVARIA.Application.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace GARVARIA.UI.Views.ToolsMenu;

public partial class ConfigurableToolbarView : UserControl
{
    /// <summary>
    /// Minimum pointer travel from the press point, in device-independent pixels, before a press
    /// becomes a drag.
    /// </summary>
    private const double DragThreshold = 5.0;

    private readonly Dictionary<string, bool> _groupVisibility = new();
    private ContextMenu? _activeContextMenu;
    private bool _allToolbarsVisible = true;
    private ToolbarGroupViewModel? _draggedGroup;
    /// <summary>
    /// Pointer position relative to the dragged border's top-left at drag start, so the ghost stays
    /// under the cursor at the spot where it was grabbed.
    /// </summary>
    private Point _ghostOffsetInBorder;
    private bool _isDragging;
    private bool _isPointerCaptured;
    /// <summary>
    /// Set once PerformLiveReorder has actually moved a group, so a release over empty space or
    /// over the dragged group still reports the change.
    /// </summary>
    private bool _liveReorderMoved;
    /// <summary>
    /// Last group a live reorder was applied for; further moves over the same group are ignored
    /// until the pointer reaches a different one.
    /// </summary>
    private ToolbarGroupViewModel? _lastTargetGroup;
    /// <summary>
    /// Row that currently holds the dragged group; it follows the group when a live reorder moves
    /// it to another row.
    /// </summary>
    private ToolbarRowViewModel? _sourceRow;
    /// <summary>
    /// Press position in this control's coordinates, the origin used for the drag threshold
    /// distance.
    /// </summary>
    private Point _startPoint;

    public ConfigurableToolbarView()
    {
        InitializeComponent();

        // Handle pointer events (including already handled ones) for drag logic
        AddHandler(PointerPressedEvent, OnGroupPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(PointerMovedEvent, OnGroupPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(PointerReleasedEvent, OnGroupPointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        // Losing capture ends a drag in progress, so the ghost and highlights don't linger when
        // another element takes the pointer.
        AddHandler(PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    // ==========================================================
    // TIMEFRAMES CONTEXT MENU
    // ==========================================================

    private ToolbarGroupViewModel? FindTimeframeGroupAtVisual(Visual? visual)
    {
        // Returns the group only when the visual sits inside a ToolbarGroup border whose bound
        // group has Id "timeframes"; anything else yields null.
        var border = FindGroupBorder(visual);

        if (border?.DataContext is ToolbarGroupViewModel vm &&
            vm.Id == "timeframes")
        {
            return vm;
        }

        return null;
    }

    private void CloseActiveContextMenu()
    {
        if (_activeContextMenu is { IsOpen: true })
        {
            _activeContextMenu.Close();
        }

        _activeContextMenu = null;
    }

    private void ShowTimeframeContextMenu(
        ToolbarGroupViewModel timeframeGroup,
        Control anchor)
    {
        // Only one menu created here is tracked at a time, so an earlier one that is still open is
        // closed first.
        CloseActiveContextMenu();

        var menu = new ContextMenu
        {
            FontFamily = new FontFamily("Manrope"),
            FontSize = 11
        };

        var standardItem = new MenuItem
        {
            Header = "Standard"
        };

        standardItem.Click += (_, _) =>
        {
            if (DataContext is ToolbarConfigurationViewModel vm)
            {
                ResetTimeframesToStandard(timeframeGroup, vm);
            }
        };

        // Shown disabled and dimmed, with no click handler attached.
        var toolLinesItem = new MenuItem
        {
            Header = "Tool Lines",
            IsEnabled = false,
            Opacity = 0.45
        };

        var toolCustomizeItem = new MenuItem
        {
            Header = "Tool Customize"
        };

        toolCustomizeItem.Click += (_, _) =>
        {
            OpenTimeframeManager(timeframeGroup);
        };

        menu.Items.Add(standardItem);
        menu.Items.Add(toolLinesItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(toolCustomizeItem);

        _activeContextMenu = menu;

        // The reference check stops a late Closed event from an older menu from clearing the field
        // after a newer menu has replaced it.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_activeContextMenu, menu))
            {
                _activeContextMenu = null;
            }
        };

        menu.Open(anchor);
    }

    private void ResetTimeframesToStandard(
        ToolbarGroupViewModel group,
        ToolbarConfigurationViewModel vm)
    {
        // Fixed list and order of the standard timeframes; each id is looked up in
        // TimeframeManagerWindow.AllTimeframes.
        var ids = new[]
        {
            "oneMinute",
            "fiveMinutes",
            "fifteenMinutes",
            "thirtyMinutes",
            "oneHour",
            "fourHours",
            "daily",
            "weekly",
            "monthly",
        };

        var standardItems = new List<ToolbarItemViewModel>();
        int order = 0;

        foreach (var id in ids)
        {
            var tf = TimeframeManagerWindow
                .AllTimeframes
                .FirstOrDefault(t => t.Id == id);

            // Ids absent from AllTimeframes are skipped and use no order number, so if "weekly"
            // were missing, "monthly" would get Order 7 instead of 8.
            if (tf == null)
            {
                continue;
            }

            var existingItem = group.Items.FirstOrDefault(i => i.Id == tf.Id);

            // An item already in the group is reused with its existing view model and only
            // renumbered.
            if (existingItem != null)
            {
                existingItem.Order = order++;
                standardItems.Add(existingItem);
                continue;
            }

            // A timeframe the group lacks gets a new text-only, selectable button model, wrapped
            // in a view model tied to the chart view model.
            var itemModel = new GARVARIA.Domain.Models.Toolbar.ToolbarItemModel
            {
                Id = tf.Id,
                Title = tf.Title,
                Description = tf.Description,
                Type = GARVARIA.Domain.Models.Toolbar.ToolbarItemType.TimeframeButton,
                CommandName = tf.CommandName,
                TextVisible = true,
                IconVisible = false,
                Selectable = true,
                IsEnabled = true,
                IsVisible = true,
                Order = order++
            };

            standardItems.Add(
                new ToolbarItemViewModel(itemModel, vm.ChartViewModelRef));
        }

        // The group is rebuilt from standardItems alone, so any non-standard items it held are
        // dropped.
        group.Items.Clear();

        foreach (var item in standardItems)
        {
            group.Items.Add(item);
        }

        // Mappings are rebuilt after the items change, and then the configuration service, if
        // registered, is told of the change.
        vm.RebuildTimeframeMappings();
        App.Services?.GetService<ToolbarConfigurationService>()?.MarkAsChanged();
    }

    /// <summary>
    /// Declared async void, so the catch below is what keeps an exception from building or showing
    /// the window from escaping the menu click handler.
    /// </summary>
    private async void OpenTimeframeManager(
        ToolbarGroupViewModel timeframeGroup)
    {
        if (DataContext is not ToolbarConfigurationViewModel vm)
        {
            return;
        }

        try
        {
            var manager = new TimeframeManagerWindow(
                timeframeGroup,
                vm,
                vm.ChartViewModelRef);

            // A modal dialog needs a Window owner; when this control's top level is not a Window,
            // the manager goes to WindowPinningHelper.ShowPinnedToMain instead.
            var owner =
                TopLevel.GetTopLevel(this) as Window;

            if (owner != null)
            {
                await manager.ShowDialog(owner);
                return;
            }

            // Fallback when parent window is not available
            GARVARIA.UI.Helpers.WindowPinningHelper.ShowPinnedToMain(manager);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Toolbar Manager Popup] {ex}");
        }
    }

    // ==========================================================
    // DRAG LOGIC
    // ==========================================================

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Only an active drag is torn down here; a press that has not yet passed the threshold
        // keeps its state until release.
        if (_isDragging)
        {
            ResetDragState();
            ClearDropHighlights();
        }
    }

    private bool IsDragHandle(Visual? visual)
    {
        while (visual != null)
        {
            // Checks run from the pressed element upward. A DragHandle border counts, but reaching
            // the enclosing ToolbarGroup border first ends the search, so handles outside the
            // group never match. A Border with both classes counts as a handle.
            if (visual is Border { Classes: { } classes1 } &&
                classes1.Contains("DragHandle"))
                return true;

            if (visual is Border { Classes: { } classes2 } &&
                classes2.Contains("ToolbarGroup"))
                return false;

            visual = visual.GetVisualParent();
        }
        return false;
    }

    private void OnGroupPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // These properties decide the branch: the right button opens a menu, while the other
        // buttons may arm a drag.
        var props = e.GetCurrentPoint(this).Properties;
        bool isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool isHandle = IsDragHandle(e.Source as Visual);

        // Right-click context menu
        if (props.IsRightButtonPressed)
        {
            // Right-clicks are always marked handled. Over the timeframe group its own menu opens,
            // and elsewhere the general menu opens, anchored to the group border or to this
            // control when no border is found.
            var timeframeGroup = FindTimeframeGroupAtVisual(e.Source as Visual);

            if (timeframeGroup != null)
            {
                e.Handled = true;

                Control anchor =
                    FindGroupBorder(e.Source as Visual) as Control ??
                    this;

                ShowTimeframeContextMenu(timeframeGroup, anchor);
                return;
            }

            e.Handled = true;

            Control generalAnchor =
                FindGroupBorder(e.Source as Visual) as Control ??
                this;

            ShowGeneralToolbarContextMenu(generalAnchor);
            return;
        }

        // Ctrl+click on group OR left-click on drag handle initiates drag
        if (props.IsMiddleButtonPressed || (props.IsLeftButtonPressed && isCtrl) || (props.IsLeftButtonPressed && isHandle))
        {
            // The press only arms the drag. It records the origin, the group and its row, and
            // captures the pointer so move and release events keep arriving here even outside the
            // group; _isDragging stays false until the threshold is passed.
            var border = FindGroupBorder(e.Source as Visual);

            if (border?.DataContext is ToolbarGroupViewModel group)
            {
                _startPoint = e.GetPosition(this);
                _draggedBorder = border;
                _draggedGroup = group;
                _sourceRow = FindParentRow(group);
                _isDragging = false;
                _isPointerCaptured = true;
                e.Pointer.Capture(this);
                e.Handled = true;
            }
        }
    }

    private void OnGroupPointerMoved(object? sender, PointerEventArgs e)
    {
        // Nothing happens unless a press has armed a drag.
        if (_draggedGroup == null || _draggedBorder == null)
        {
            return;
        }

        var currentPoint = e.GetPosition(this);
        // Euclidean distance from the press point. A move of (3, 4) gives exactly 5, which is not
        // above DragThreshold, while (4, 4) gives about 5.66 and starts the drag.
        var distance = Math.Sqrt(
            Math.Pow(currentPoint.X - _startPoint.X, 2) +
            Math.Pow(currentPoint.Y - _startPoint.Y, 2));

        // The start steps run once per drag because _isDragging is checked before it is set.
        if (distance > DragThreshold && !_isDragging)
        {
            _isDragging = true;
            _draggedBorder.Classes.Add("Dragging");

            BeginGhostDrag(currentPoint);
        }

        if (_isDragging)
        {
            UpdateGhostPosition(currentPoint);

            var targetBorder = FindGroupBorderAtPoint(currentPoint);

            // Feedback depends on the group under the cursor, not counting the dragged one. The
            // lower part of a group shows a new-row indicator and clears _lastTargetGroup; the
            // rest of it is highlighted and triggers a live reorder.
            if (targetBorder != null && targetBorder != _draggedBorder &&
                targetBorder.DataContext is ToolbarGroupViewModel targetGroup)
            {
                var targetRow = FindParentRow(targetGroup);

                if (targetRow != null && _sourceRow != null)
                {
                    var dropZone = DetermineDropZone(currentPoint, targetBorder, targetRow);

                    if (dropZone == DropZone.BelowGroup)
                    {
                        _lastTargetGroup = null;
                        ShowDropIndicatorBelowGroup(targetBorder);
                    }
                    else if (dropZone == DropZone.SameRow)
                    {
                        HideDropIndicator();
                        HighlightDropTarget(targetBorder);
                        PerformLiveReorder(_sourceRow, _draggedGroup, targetRow, targetGroup);
                    }
                }
            }
            else
            {
                // Over empty space or over the dragged group itself, all feedback is removed.
                HideDropIndicator();
                ClearDropHighlights();
            }
        }
    }

    private void OnGroupPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press released before passing the threshold is a plain click; resetting clears the
        // armed state so later moves are ignored.
        if (_draggedGroup == null || !_isDragging)
        {
            ResetDragState();
            return;
        }

        var currentPoint = e.GetPosition(this);
        // The drop zone is recomputed from the release point rather than taken from the last move.
        var targetBorder = FindGroupBorderAtPoint(currentPoint);

        // Releasing over the dragged group itself or over empty space commits nothing new. Moves
        // already made live stay in the collections and are marked as changed.
        if (targetBorder != null && targetBorder != _draggedBorder)
        {
            if (targetBorder.DataContext is ToolbarGroupViewModel targetGroup)
            {
                var targetRow = FindParentRow(targetGroup);

                if (targetRow != null && _sourceRow != null)
                {
                    // Check if drop was in the "below" zone
                    if (DetermineDropZone(currentPoint, targetBorder, targetRow) == DropZone.BelowGroup)
                    {
                        // Dropping in the lower zone moves the group into a new row below.
                        // Otherwise the live moves stand and are only marked as changed.
                        CreateNewRowBelow(targetRow, _draggedGroup, _sourceRow);
                    }
                    else
                    {
                        PerformGroupReorder(_sourceRow, _draggedGroup, targetRow, targetGroup);
                    }
                }
            }
        }
        else if (_liveReorderMoved)
        {
            MarkConfigurationChanged();
        }

        // Teardown runs after every completed drag, whichever branch was taken.
        ResetDragState();
        ClearDropHighlights();
        HideDropIndicator();
    }

    private void PerformLiveReorder(
        ToolbarRowViewModel sourceRow,
        ToolbarGroupViewModel draggedGroup,
        ToolbarRowViewModel targetRow,
        ToolbarGroupViewModel targetGroup)
    {
        // Avoid multiple moves while hovering over the same target
        if (targetGroup == _lastTargetGroup)
        {
            return;
        }

        _lastTargetGroup = targetGroup;

        if (sourceRow == targetRow)
        {
            // Reorder within the same row
            var groups = sourceRow.Groups;
            // Move shifts the dragged group to the target's index. In [A, B, C], dragging A over C
            // moves index 0 to 2, giving [B, C, A] with Order 0, 1, 2.
            var fromIndex = groups.IndexOf(draggedGroup);
            var toIndex = groups.IndexOf(targetGroup);

            if (fromIndex >= 0 && toIndex >= 0 && fromIndex != toIndex)
            {
                groups.Move(fromIndex, toIndex);
                UpdateGroupOrders(groups);
                _liveReorderMoved = true;
            }
        }
        else
        {
            // Move between rows
            sourceRow.Groups.Remove(draggedGroup);
            // The dragged group is removed first and then inserted at the target's index in the
            // other row, so it lands just before the target group.
            var targetIndex = targetRow.Groups.IndexOf(targetGroup);
            targetRow.Groups.Insert(targetIndex, draggedGroup);

            UpdateGroupOrders(sourceRow.Groups);
            UpdateGroupOrders(targetRow.Groups);

            // Update source row for subsequent moves
            _sourceRow = targetRow;
            _liveReorderMoved = true;
        }
    }

    /// <summary>
    /// Receives the drop details but only reports the configuration as changed, because
    /// PerformLiveReorder has already applied the moves.
    /// </summary>
    private void PerformGroupReorder(
        ToolbarRowViewModel sourceRow,
        ToolbarGroupViewModel draggedGroup,
        ToolbarRowViewModel targetRow,
        ToolbarGroupViewModel targetGroup)
    {
        // Already handled by live reorder, just finalize
        MarkConfigurationChanged();
    }

    /// <summary>
    /// Sets each Order to the group's position in the collection, from 0 to Count - 1.
    /// </summary>
    private void UpdateGroupOrders(ObservableCollection<ToolbarGroupViewModel> groups)
    {
        for (int i = 0; i < groups.Count; i++)
        {
            groups[i].Order = i;
        }
    }

    private void MarkConfigurationChanged()
    {
        // Reporting needs both a ToolbarConfigurationViewModel as DataContext and a registered
        // ToolbarConfigurationService; otherwise nothing happens.
        if (DataContext is ToolbarConfigurationViewModel vm)
        {
            App.Services?.GetService<ToolbarConfigurationService>()?.MarkAsChanged();
        }
    }

    private async void SaveConfiguration()
    {
        if (DataContext is ToolbarConfigurationViewModel vm)
        {
            await vm.SaveConfigurationAsync();
        }
    }

    // ==========================================================
    // HELPERS
    // ==========================================================

    /// <summary>
    /// Walks up the visual tree from the given element until it finds
    /// the border that has the "ToolbarGroup" style class.
    /// </summary>
    private Border? FindGroupBorder(Visual? visual)
    {
        while (visual != null)
        {
            if (visual is Border border &&
                border.Classes.Contains("ToolbarGroup"))
            {
                return border;
            }
            visual = visual.GetVisualParent();
        }
        return null;
    }

    private Border? FindGroupBorderAtPoint(Point point)
    {
        // Hit-tests this control at the point, then walks up from the element that was hit to its
        // group border.
        var element = this.InputHitTest(point);
        return FindGroupBorder(element as Visual);
    }

    private ToolbarRowViewModel? FindParentRow(ToolbarGroupViewModel group)
    {
        if (DataContext is ToolbarConfigurationViewModel vm)
        {
            // Returns the first row whose Groups contains the group. It returns null when no row
            // does or when the DataContext is not the configuration view model.
            return vm.Rows.FirstOrDefault(r => r.Groups.Contains(group));
        }
        return null;
    }

    private void HighlightDropTarget(Border target)
    {
        ClearDropHighlights();
        target.Classes.Add("DropTarget");
    }

    private void ClearDropHighlights()
    {
        // Both drop classes are removed from every descendant Border, so at most one highlight
        // from HighlightDropTarget or ShowDropIndicatorBelowGroup shows at a time.
        var allBorders = this.GetVisualDescendants()
            .OfType<Border>();

        foreach (var border in allBorders)
        {
            border.Classes.Remove("DropTarget");
            border.Classes.Remove("DropTargetNewRow");
        }
    }

    private void ResetDragState()
    {
        // Removing the ghost, restoring the border's look and clearing every drag field lets the
        // next press start from scratch.
        EndGhostDrag();

        if (_draggedBorder != null)
        {
            _draggedBorder.Opacity = 1.0;
            _draggedBorder.Classes.Remove("Dragging");
        }

        if (_isPointerCaptured)
        {
            _isPointerCaptured = false;
        }

        _draggedGroup = null;
        _sourceRow = null;
        _draggedBorder = null;
        _isDragging = false;
        _liveReorderMoved = false;
        _lastTargetGroup = null;
    }

    // ==========================================================
    // DRAG GHOST & VISUAL FEEDBACK
    // ==========================================================

    /// <summary>
    /// Snapshots the dragged group border as a bitmap and places
    /// it in the OverlayLayer as a floating ghost that follows the cursor.
    /// </summary>
    private void BeginGhostDrag(Point pointerInThis)
    {
        if (_draggedBorder == null) return;

        var bounds = _draggedBorder.Bounds;
        // Pixel size is the layout size rounded up, so 80.4 × 24 becomes 81 × 24, rendered at 96
        // DPI. A zero-sized border gets no ghost, but the drag still goes on.
        var w = (int)Math.Ceiling(bounds.Width);
        var h = (int)Math.Ceiling(bounds.Height);

        if (w <= 0 || h <= 0) return;

        try
        {
            var bitmap = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
            bitmap.Render(_draggedBorder);

            _ghostImage = new Image
            {
                Source = bitmap,
                Width = bounds.Width,
                Height = bounds.Height,
                Opacity = 0.85,
                IsHitTestVisible = false
            };

            // Without an overlay layer the ghost is discarded and the drag continues without it.
            _ghostOverlay = OverlayLayer.GetOverlayLayer(this);

            if (_ghostOverlay is null)
            {
                _ghostImage = null;
                return;
            }

            // For example, a border at (100, 10) with the pointer at (112, 18) gives an offset of
            // (12, 8), which UpdateGhostPosition uses.
            var borderPos = _draggedBorder.TranslatePoint(new Point(0, 0), this) ?? pointerInThis;
            _ghostOffsetInBorder = pointerInThis - borderPos;

            _ghostOverlay.Children.Add(_ghostImage);
            UpdateGhostPosition(pointerInThis);
        }
        catch (Exception ex)
        {
            // A rendering failure is only logged, and the drag keeps running with no ghost.
            Debug.WriteLine($"[Toolbar Drag Ghost] {ex}");
            _ghostImage = null;
            _ghostOverlay = null;
        }
    }

    private void UpdateGhostPosition(Point pointerInThis)
    {
        if (_ghostImage is null || _ghostOverlay is null) return;

        // Converts the point to overlay coordinates and falls back to the unconverted point when
        // no translation exists. Continuing the example, a pointer at (300, 50) in the overlay
        // places the ghost at left 288, top 42.
        var pointerInOverlay = this.TranslatePoint(pointerInThis, _ghostOverlay) ?? pointerInThis;

        Canvas.SetLeft(_ghostImage, pointerInOverlay.X - _ghostOffsetInBorder.X);
        Canvas.SetTop(_ghostImage, pointerInOverlay.Y - _ghostOffsetInBorder.Y);
    }

    private void EndGhostDrag()
    {
        // Also works when no ghost was created; the fields are reset either way.
        if (_ghostImage is not null && _ghostOverlay is not null)
        {
            if (_ghostOverlay.Children.Contains(_ghostImage))
            {
                _ghostOverlay.Children.Remove(_ghostImage);
            }
        }
        _ghostImage = null;
        _ghostOverlay = null;
        _ghostOffsetInBorder = default;
    }

    private DropZone DetermineDropZone(Point cursorPos, Border targetBorder, ToolbarRowViewModel targetRow)
    {
        // Returns None without a source row; the callers here only reach it with one set.
        if (_sourceRow == null) return DropZone.None;

        var targetBounds = targetBorder.Bounds;
        var targetPos = targetBorder.TranslatePoint(new Point(0, 0), this) ?? new Point(0, 0);
        var localY = cursorPos.Y - targetPos.Y;

        // If cursor is in the bottom 40% of the group, treat as "below" (new row) zone
        var belowThreshold = targetBounds.Height * 0.6;
        // For a group 30 pixels high the threshold is 18, so a cursor 20 pixels below the group's
        // top gives BelowGroup and one 10 pixels below gives SameRow.
        if (localY > belowThreshold)
        {
            return DropZone.BelowGroup;
        }

        return DropZone.SameRow;
    }

    private void ShowDropIndicatorBelowGroup(Border targetBorder)
    {
        ClearDropHighlights();
        // Uses the DropTargetNewRow class after clearing, unlike the DropTarget class that
        // HighlightDropTarget adds.
        targetBorder.Classes.Add("DropTargetNewRow");
    }

    private void HideDropIndicator()
    {
        ClearDropHighlights();
    }

    private void CreateNewRowBelow(ToolbarRowViewModel targetRow, ToolbarGroupViewModel draggedGroup, ToolbarRowViewModel sourceRow)
    {
        if (DataContext is not ToolbarConfigurationViewModel vm) return;

        // If the target row is not in Rows, nothing changes and the group stays in its source row.
        var targetRowIndex = vm.Rows.IndexOf(targetRow);
        if (targetRowIndex < 0) return;

        // Remove from source
        sourceRow.Groups.Remove(draggedGroup);

        // Create a new row below
        var newRow = new ToolbarRowViewModel
        {
            Id = "row_" + Guid.NewGuid().ToString()[..8],
            Order = targetRow.Order + 1
        };

        // Reset order for the dragged group in new row
        draggedGroup.Order = 0;
        // The group starts the new row alone with Order 0. The row's own Order is provisional
        // until the renumbering below.
        newRow.Groups.Add(draggedGroup);

        // Insert after the target row
        vm.Rows.Insert(targetRowIndex + 1, newRow);

        // Renumber all rows
        for (int i = 0; i < vm.Rows.Count; i++)
        {
            // With three rows and the target at index 1, the new row goes in at index 2 and the
            // orders become 0, 1, 2, 3.
            vm.Rows[i].Order = i;
        }

        // If the group was the only one in its source row, that row is now empty; CleanupEmptyRows
        // removes it and renumbers again.
        MarkConfigurationChanged();

        // Clean up empty rows
        CleanupEmptyRows();
    }

    private void CleanupEmptyRows()
    {
        if (DataContext is not ToolbarConfigurationViewModel vm) return;

        // Empty rows are collected into a list first, because removing from Rows while enumerating
        // the query would change the collection during iteration.
        var emptyRows = vm.Rows.Where(r => r.Groups.Count == 0).ToList();
        foreach (var row in emptyRows)
        {
            vm.Rows.Remove(row);
        }

        // Renumber remaining rows
        for (int i = 0; i < vm.Rows.Count; i++)
        {
            // Renumbering again closes the gaps left by removed rows.
            vm.Rows[i].Order = i;
        }
    }
}
