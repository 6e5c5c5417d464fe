using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BriveTra.Core.Models;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class SymbolsView : UserControl
{
    #region Methods

    /// <summary>
    /// Handles pointer move events to initiate drag-and-drop operations for market symbols.
    /// </summary>
    /// <param name="sender">The sender of the event, expected to be a DataGrid control.</param>
    /// <param name="e">Pointer event arguments providing information about the pointer position and button state.</param>
    private async void OnGridPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not DataGrid grid || _draggedSymbol is null)
            return;

        var point = e.GetCurrentPoint(grid);

        // Check if left button is still pressed - if not, cancel any active drag and preview
        var properties = point.Properties;
        if (!properties.IsLeftButtonPressed)
        {
            // Button released - clean up any active drag operation
            CleanupDragPreview();
            _isDragging = false;

            // Clearing the symbol makes later moves return at the first check until a new press
            // sets it again.
            _draggedSymbol = null;
            return;
        }

        // If we're already dragging, just let the drag operation continue
        // The native drag system will handle mouse movement
        if (_isDragging)
            return;

        // Calculate distance moved from drag start point
        var delta = point.Position - _dragStartPoint;
        // Euclidean distance; for example, a move of (3, 4) gives 5 and starts the drag, while (3,
        // 3) gives about 4.24 and does not.
        var distance = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);

        // Only initiate drag if we've moved at least 5 pixels
        if (distance < 5)
            return;

        // Set before the await so later move events during the drag return early instead of
        // starting a second drag.
        _isDragging = true;

        // PAUSE updates during drag to prevent DataGrid from resetting
        _viewModel?.PauseUpdates();

        // Set cursor to indicate drag operation
        grid.Cursor = new Cursor(StandardCursorType.Hand);

        // Create drag data with the market symbol
        var dataObject = new DataObject();
        // The symbol is offered under three formats so a drop target can take the whole object,
        // only the name, or only the id.
        dataObject.Set("com.fenvevan.unicorntrader.marketsymbol", _draggedSymbol);
        dataObject.Set("com.fenvevan.unicorntrader.symbolname", _draggedSymbol.Symbol);
        dataObject.Set("com.fenvevan.unicorntrader.symbolid", _draggedSymbol.SymbolId);

        try
        {
            // Start the drag operation
            await DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Copy);
        }
        catch (Exception)
        {
            // Drag operation was cancelled or failed
            // Swallow exception silently to avoid spamming console/UI
        }
        finally
        {
            // Clean up drag state
            MdiHost? mdiHost = null;
            Control? current = this;
            while (current != null && mdiHost == null)
            {
                if (current.Parent is not Visual parent)
                    break;

                // Search each ancestor's visual subtree, walking upward until an MdiHost is found,
                // because the host can sit in a sibling branch rather than directly above this
                // view.
                mdiHost = parent.GetVisualDescendants().OfType<MdiHost>().FirstOrDefault();
                if (mdiHost == null)
                    current = current.Parent as Control;
            }

            if (mdiHost != null)
            {
                // Ensure TAB preview is cleared
                Dispatcher.UIThread.Post(() => mdiHost.HideTabDragIndicator(),
                    DispatcherPriority.Normal);
            }

            // Comprehensive cleanup of drag preview to prevent freeze
            CleanupDragPreview();

            // RESUME updates after drag completes
            _viewModel?.ResumeUpdates();

            _isDragging = false;
            // Reset here as well, so the next drag needs a fresh press before it can begin.
            _draggedSymbol = null;
            grid.Cursor = new Cursor(StandardCursorType.Hand);
        }
    }

    /// <summary>
    /// Builds the symbol cell content: a small icon followed by the symbol text.
    /// </summary>
    private static Control BuildSymbolCellContent()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        var icon = new Path
        {
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0),
            Stretch = Stretch.Uniform
        };
        // These bindings resolve against the row's data context, so each row item needs
        // IconGeometry, IconBrush and Symbol.
        icon.Bind(Path.DataProperty, new Binding("IconGeometry"));
        icon.Bind(Shape.StrokeProperty, new Binding("IconBrush"));
        icon.StrokeThickness = 1.5;
        icon.StrokeLineCap = PenLineCap.Round;
        icon.StrokeJoin = PenLineJoin.Round;
        panel.Children.Add(icon);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        text.Classes.Add("SymbolsCellText");
        text.Padding = new Thickness(4, 0, 8, 0);
        text.HorizontalAlignment = HorizontalAlignment.Left;
        text.TextAlignment = TextAlignment.Left;
        text.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(text);

        return panel;
    }

    /// <summary>
    /// Builds the stacked panel used to lay out items with spacing.
    /// </summary>
    private static Control BuildSpacedPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value set on the panel override this 6-pixel
        // spacing.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }

    #endregion
}
