/*
 * Builds a toolbar view in which groups can be reordered by dragging a handle with the pointer.
 * The constructor loads the XAML and wires press, move and release handlers on the handle. These
 * handlers share local drag state through closures. On release, GetTargetInsertIndex turns the
 * pointer's X position into an insertion index, and the group name and index go to the view
 * model's ReorderGroups. BuildToolbarGroup creates one group's visual tree in code: a separator, a
 * grip-style handle, and a horizontal list of items bound to the group's Items.
 */
namespace GARVARIA.UI.Views.ToolsMenu;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using System.Linq;
using GARVARIA.UI.ViewModels;

public partial class ConfigurableToolbarView : UserControl
{
    public ConfigurableToolbarView()
    {
        AvaloniaXamlLoader.Load(this);

        var groupsControl = this.FindControl<ItemsControl>("GroupsControl")!;
        var dragHandle = this.FindControl<Border>("DragHandle")!;
        // The handle's child acts as the drag overlay, shown while a drag is under way.
        var overlay = dragHandle.Child!;

        // Drag-and-drop reordering using mouse press/move on the handle
        var isDragging = false;
        var dragPoint = new Point();
        // These locals are captured by all three handlers, so a press, moves and a release share
        // one drag state per view.
        string? draggedGroupName = null;

        dragHandle.AddHandler(PointerPressedEvent, (s, e) =>
        {
            dragPoint = e.GetPosition(dragHandle);
            isDragging = true;
            draggedGroupName = null; // will be determined from DataContext
            overlay.IsVisible = true;
            // Marking the press handled keeps it from bubbling to ancestors once the drag has
            // started.
            e.Handled = true;
        });

        dragHandle.AddHandler(PointerMovedEvent, (s, e) =>
        {
            if (!isDragging) return;
            var position = e.GetPosition(groupsControl);
            var targetIndex = GetTargetInsertIndex(position, groupsControl);
            // GetTargetInsertIndex returns -1 only when DataContext is not a
            // UnifiedToolbarViewModel, so the overlay is hidden only in that case.
            if (targetIndex >= 0) overlay.IsVisible = true;
            else overlay.IsVisible = false;
        });

        dragHandle.AddHandler(PointerReleasedEvent, (s, e) =>
        {
            if (!isDragging) return;
            // The drag ends before any checks, so a release that finds no target still clears the
            // state and hides the overlay.
            isDragging = false;
            overlay.IsVisible = false;

            var position = e.GetPosition(groupsControl);
            var targetIndex = GetTargetInsertIndex(position, groupsControl);
            
            if (targetIndex >= 0 && DataContext is UnifiedToolbarViewModel toolbarVM)
            {
                // The group name is taken from the handle's own DataContext, the
                // ToolbarGroupViewModel it was bound to.
                if (string.IsNullOrEmpty(draggedGroupName))
                {
                    var handle = s as Border;
                    var copy = handle?.DataContext as ToolbarGroupViewModel;
                    draggedGroupName = copy?.Name;
                }

                // If the handle is not bound to a group, no reorder happens.
                if (draggedGroupName != null)
                {
                    toolbarVM.ReorderGroups(draggedGroupName, targetIndex);
                }
            }
            e.Handled = true;
        });
    }

    private int GetTargetInsertIndex(Point position, ItemsControl groupsControl)
    {
        // -1 signals that there is nothing to reorder into.
        if (DataContext is not UnifiedToolbarViewModel toolbarVM) return -1;
        var items = toolbarVM.Groups;
        int count = items.Count;
        if (count == 0) return 0;

        for (int i = 0; i < count; i++)
        {
            var container = groupsControl.ContainerFromIndex(i);
            // Containers that are not realized or cannot be placed relative to groupsControl are
            // skipped.
            if (container is not Control c) continue;

            var bounds = c.Bounds;
            var topLeft = c.TranslatePoint(new Point(0, 0), groupsControl);
            if (!topLeft.HasValue) continue;

            var x0 = topLeft.Value.X;
            var width = bounds.Width;

            // Only X is compared, so a pointer above or below a group still hits it.
            if (position.X >= x0 && position.X <= x0 + width)
            {
                // With three 100-wide groups at X 0, 100 and 200, X=50 gives 0, X=150 gives 2 and
                // X=250 (right half of the last group) gives 2.
                if (position.X < x0 + width / 2)
                {
                    if (i == 0) return 0;
                    return i; // insert before this group
                }
                else
                {
                    if (i == count - 1) return count - 1;
                    return i + 1; // insert after this group
                }
            }
        }
        // A pointer outside every group's horizontal span yields count, which appends the group at
        // the end.
        return count; // fallback—append
    }

    // Layout of a single toolbar group: separator, drag handle and its items
    private Control BuildToolbarGroup()
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The whole group, separator included, follows the bound IsVisible.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        root.Children.Add(new Border
        {
            Classes = { "ToolbarGroupSeparator" },
            VerticalAlignment = VerticalAlignment.Center
        });

        var groupPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0
        };

        var gripLines = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        // Four 1-pixel bars, 2 apart, form the grip marks inside the handle.
        for (int i = 0; i < 4; i++)
        {
            gripLines.Children.Add(new Border
            {
                Height = 1,
                Width = 3,
                Background = new ImmutableSolidColorBrush(Color.Parse("#80808080")),
                CornerRadius = new CornerRadius(0.5)
            });
        }

        var handle = new Border
        {
            Classes = { "DragHandle" },
            Width = 3,
            Height = 20,
            Margin = new Thickness(0, 0, 4, 0),
            CornerRadius = new CornerRadius(2),
            Background = new ImmutableSolidColorBrush(Color.Parse("#40808080")),
            Child = gripLines
        };
        ToolTip.SetTip(handle, "Click and drag to reorder toolbar groups");
        groupPanel.Children.Add(handle);

        var itemsControl = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<ToolbarItemViewModel>((item, _) => BuildToolbarItem())
        };
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        groupPanel.Children.Add(itemsControl);

        root.Children.Add(new Border
        {
            Classes = { "ToolbarGroup" },
            Child = groupPanel
        });

        return root;
    }
}
