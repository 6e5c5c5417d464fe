using Avalonia.Controls.ApplicationLifetimes;
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Manages selection and interaction state for drawing objects
/// </summary>
public class DrawingSelectionManager(List<SelectableDrawingObject> drawings)
{
    /// <summary>
    /// The list is shared with the caller, not copied, so DeleteSelected removes the drawing from
    /// the caller's collection as well.
    /// </summary>
    private readonly List<SelectableDrawingObject> _drawings = drawings;
    /// <summary>
    /// Non-null only while a control point drag is running, from StartDrag until EndDrag clears it.
    /// </summary>
    private ControlPointType? _draggedControlPoint;
    /// <summary>
    /// Holds the last pointer position seen, not the original press point, so each UpdateDrag move
    /// is an increment from the previous frame.
    /// </summary>
    private Coordinates? _dragStartPosition;

    /// <summary>
    /// Currently selected drawing object
    /// </summary>
    public SelectableDrawingObject? SelectedDrawing { get; private set; }

    /// <summary>
    /// Whether any drawing is currently being dragged
    /// </summary>
    public bool IsDragging => _draggedControlPoint != null || SelectedDrawing?.IsDragging == true;

    /// <summary>
    /// Ghost drawing shown during drag operations
    /// </summary>
    public SelectableDrawingObject? GhostDrawing { get; private set; }

    /// <summary>
    /// Event fired when a drawing is selected
    /// </summary>
    public event EventHandler<SelectableDrawingObject>? OnDrawingSelected;

    /// <summary>
    /// Event fired when a drawing is deselected
    /// </summary>
    public event EventHandler? OnDrawingDeselected;

    /// <summary>
    /// Event fired when a drawing is modified (moved, resized, etc.)
    /// </summary>
    public event EventHandler<SelectableDrawingObject>? OnDrawingModified;
    /// <summary>
    /// Event fired when drawing settings are requested
    /// </summary>
    public event EventHandler<SelectableDrawingObject>? OnSettingsRequested;

    private void ShowFibonacciSettings(SelectableDrawingObject drawing)
    {
        // Returns without opening anything when the settings are not the Fibonacci type.
        if (drawing.DrawingSettings is not FibonacciDrawingSettings settings)
            return;

        var settingsViewModel = new FibonacciSettingsViewModel();
        settingsViewModel.Initialize(settings);

        var window = new FibonacciSettingsView
        {
            DataContext = settingsViewModel
        };

        window.CanMaximize = false;
        window.CanMinimize = false;
        // The saved settings object replaces the drawing's settings outright instead of being
        // copied field by field into the existing one.
        settingsViewModel.OnSaveRequested += (updatedSettings) =>
        {
            // Update the drawing settings

            drawing.DrawingSettings = updatedSettings;

            // Trigger modification event
            foreach (var d in _drawings)
            {
                // The modified event fires only while the drawing is still in the managed list, so
                // saving from a dialog whose drawing was deleted in the meantime raises nothing.
                if (d.Id == drawing.Id)
                {
                    OnDrawingModified?.Invoke(this, drawing);
                    break;
                }
            }
        };

        settingsViewModel.OnCloseRequested += () => window.Close();

        // On a classic desktop lifetime with a main window the dialog is modal to it; otherwise a
        // pinned, non-modal window is shown instead.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime 
            && lifetime.MainWindow != null)
        {
            window.ShowDialog(lifetime.MainWindow);
        }
        else
        {
            WindowPinningHelper.ShowPinnedToMain(window);
        }
    }

    /// <summary>
    /// Try to select a drawing at the given point
    /// </summary>
    /// <param name="point">Click point in data coordinates</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>True if a drawing was selected</returns>
    public bool TrySelect(Coordinates point, AvaPlot avaPlot)
    {
        SelectableDrawingObject? hitDrawing = null;
        double minDistance = double.MaxValue;

        // Find the closest hit drawing (only visible drawings)
        foreach (var drawing in _drawings)
        {
            // Hidden drawings cannot be picked, and that includes the original that is hidden
            // while its ghost is being dragged.
            if (!drawing.DrawingSettings.IsVisible) continue;

            var distance = drawing.GetDistanceToPoint(point, avaPlot);
            // Distance is compared first and the hit test runs only for a closer candidate, so the
            // nearest drawing within tolerance wins; on a tie the earlier drawing in the list is
            // kept.
            if (distance < minDistance && drawing.HitTest(point, avaPlot))
            {
                minDistance = distance;
                hitDrawing = drawing;
            }
        }

        if (hitDrawing != null)
        {
            SelectDrawing(hitDrawing, avaPlot);
            return true;
        }

        // No drawing hit - deselect
        DeselectAll(avaPlot);
        return false;
    }

    /// <summary>
    /// Select a specific drawing
    /// </summary>
    /// <param name="drawing">Drawing to select</param>
    /// <param name="avaPlot">The plot control</param>
    public void SelectDrawing(SelectableDrawingObject drawing, AvaPlot avaPlot)
    {
        // Choosing the drawing that is already selected does nothing, so no deselect and reselect
        // flicker and no extra events.
        if (SelectedDrawing == drawing) return;

        // Deselect previous drawing
        DeselectAll(avaPlot);

        // Select new drawing
        SelectedDrawing = drawing;

        // The selection is recorded before rendering, so if the plot throws, SelectedDrawing stays
        // set even though its visuals and the selected event are skipped.
        try
        {
            lock (avaPlot.Plot.Sync)
            {
                SelectedDrawing.Select(avaPlot);
            }
            OnDrawingSelected?.Invoke(this, drawing);
        }
        catch (InvalidOperationException)
        {
            // Plot control not ready, skip selection
        }
    }

    /// <summary>
    /// Deselect all drawings
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public void DeselectAll(AvaPlot avaPlot)
    {
        if (SelectedDrawing != null)
        {
            var drawing = SelectedDrawing;
            // The field is cleared before Deselect runs, so the manager treats the drawing as
            // unselected even when the plot call fails.
            SelectedDrawing = null;
            try
            {
                lock (avaPlot.Plot.Sync)
                {
                    drawing.Deselect(avaPlot);
                }
                OnDrawingDeselected?.Invoke(this, EventArgs.Empty);
            }
            catch (InvalidOperationException)
            {
                // Plot control not ready
            }
        }
    }

    /// <summary>
    /// Start dragging the selected drawing or a control point
    /// </summary>
    /// <param name="point">Drag start point</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>True if dragging was started</returns>
    public bool StartDrag(Coordinates point, AvaPlot avaPlot)
    {
        // Locked drawings can be selected but never dragged.
        if (SelectedDrawing == null || SelectedDrawing.DrawingSettings.IsLocked)
            return false;

        // Check if clicking on a control point
        _draggedControlPoint = SelectedDrawing.GetControlPointAt(point, avaPlot);
        // Control points take priority over a body hit, so pressing a handle reshapes the drawing
        // instead of moving it.
        if (_draggedControlPoint != null)
        {
            _dragStartPosition = point;
            SelectedDrawing.IsEditing = true;
            return true;
        }

        // Check if clicking on the drawing itself
        if (SelectedDrawing.HitTest(point, avaPlot))
        {
            _dragStartPosition = point;
            lock (avaPlot.Plot.Sync)
            {
                SelectedDrawing.IsDragging = true;

                // Hide control points during drag
                SelectedDrawing.HideControlPoints(avaPlot);

                // Create ghost drawing with semi-transparency
                try
                {
                    var points = SelectedDrawing.GetControlPoints().Values.ToArray();
                    // The ghost is built by reflection and needs a constructor on the concrete
                    // type that takes one array of control-point coordinates; without it the catch
                    // leaves GhostDrawing null and the original is moved directly.
                    var ghostInstance = Activator.CreateInstance(SelectedDrawing.GetType(), new object[] { points });
                    
                    if (ghostInstance is SelectableDrawingObject ghost)
                    {
                        GhostDrawing = ghost;
                        // The settings are cloned so that setting opacity on the ghost leaves the
                        // original's settings untouched.
                        GhostDrawing.DrawingSettings = SelectedDrawing.DrawingSettings.Clone();
                        GhostDrawing.DrawingSettings.Opacity = 0.5;

                        // Hide original during drag by changing its visibility settings
                        SelectedDrawing.DrawingSettings.IsVisible = false;
                        // Rendering with IsVisible false removes the original's plottables,
                        // leaving only the ghost on screen; EndDrag sets it back to visible.
                        SelectedDrawing.Render(avaPlot);
                    }
                    else
                    {
                        GhostDrawing = null;
                    }
                }
                catch (Exception)
                {
                    // Fallback if reflection fails
                    GhostDrawing = null;
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Update drag position
    /// </summary>
    /// <param name="currentPosition">Current drag position</param>
    /// <param name="avaPlot">The plot control</param>
    public void UpdateDrag(Coordinates currentPosition, AvaPlot avaPlot)
    {
        if (SelectedDrawing == null || _dragStartPosition == null)
            return;

        try
        {
            lock (avaPlot.Plot.Sync)
            {
                if (_draggedControlPoint != null)
                {
                    // Dragging a control point
                    SelectedDrawing.UpdateControlPoint(_draggedControlPoint.Value, currentPosition);
                    SelectedDrawing.Render(avaPlot);

                    // Always show control points during drag
                    SelectedDrawing.ShowControlPoints(avaPlot);
                }
                else if (SelectedDrawing.IsDragging)
                {
                    // This is the increment since the previous frame. For example, a start at X
                    // 10, then 12, then 15 gives moves of 2 and then 3.
                    double deltaX = currentPosition.X - _dragStartPosition.Value.X;
                    double deltaY = currentPosition.Y - _dragStartPosition.Value.Y;

                    // Only update the Ghost if it's the one being moved visually
                    if (GhostDrawing != null)
                    {
                        GhostDrawing.Move(deltaX, deltaY);
                        GhostDrawing.Render(avaPlot);
                    }
                    else
                    {
                        SelectedDrawing.Move(deltaX, deltaY);
                        SelectedDrawing.Render(avaPlot);
                    }

                    // Moving the reference point here keeps the next delta incremental and stops
                    // earlier movement from being added again.
                    _dragStartPosition = currentPosition;
                }
            }
        }
        catch (InvalidOperationException)
        {
            // Plot control not ready during update, skip this frame
        }
        catch (Exception)
        {
            // Check if this is a Avalonia lifecycle issue
        }
    }

    /// <summary>
    /// End dragging
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public void EndDrag(AvaPlot avaPlot)
    {
        if (SelectedDrawing != null)
        {
            try
            {
                lock (avaPlot.Plot.Sync)
                {
                    if (SelectedDrawing.IsDragging)
                    {
                        // The original never moved during the drag, so the total offset is read
                        // back as the difference between the first control points of the ghost and
                        // the original.
                        if (GhostDrawing != null)
                        {
                            var ghostPoints = GhostDrawing.GetControlPoints();
                            var originalPoints = SelectedDrawing.GetControlPoints();

                            if (ghostPoints.Any() && originalPoints.Any())
                            {
                                // This relies on both dictionaries listing the same first key,
                                // which holds for the same concrete type built from the same
                                // points.
                                double deltaX = ghostPoints.First().Value.X - originalPoints.First().Value.X;
                                double deltaY = ghostPoints.First().Value.Y - originalPoints.First().Value.Y;

                                SelectedDrawing.Move(deltaX, deltaY);
                            }
                            GhostDrawing.Remove(avaPlot);
                        }

                        // Visibility is restored even without a ghost. When ghost creation failed
                        // the original was never hidden, so this changes nothing.
                        SelectedDrawing.DrawingSettings.IsVisible = true;
                        SelectedDrawing.Render(avaPlot);
                        SelectedDrawing.ShowControlPoints(avaPlot);

                        OnDrawingModified?.Invoke(this, SelectedDrawing);
                    }
                    else if (_draggedControlPoint != null)
                    {
                        SelectedDrawing.ShowControlPoints(avaPlot);
                        OnDrawingModified?.Invoke(this, SelectedDrawing);
                    }

                    // Both flags are reset on every path, including a plain click that started no
                    // drag.
                    SelectedDrawing.IsDragging = false;
                    SelectedDrawing.IsEditing = false;
                }
            }
            catch (InvalidOperationException)
            {
                // Plot control not ready during update
            }
            catch (Exception)
            {
                // Check if this is a Avalonia lifecycle issue
            }
        }
        // Drag state is cleared outside the try, so a failed plot update cannot leave a drag half
        // running.
        GhostDrawing = null;
        _draggedControlPoint = null;
        _dragStartPosition = null;
    }

    /// <summary>
    /// Show settings for the selected drawing
    /// </summary>
    public void ShowSettings()
    {
        if (SelectedDrawing != null)
        {
            // Show specific settings view for Fibonacci
            if (SelectedDrawing is FibonacciRetracementDrawing fibDrawing)
            {
                ShowFibonacciSettings(SelectedDrawing);
            }
            else
            {
                OnSettingsRequested?.Invoke(this, SelectedDrawing);
            }
        }
    }

    /// <summary>
    /// Delete the selected drawing
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public void DeleteSelected(AvaPlot avaPlot)
    {
        if (SelectedDrawing != null)
        {
            // The plottables are taken off the plot before the drawing leaves the list. No
            // deselected event is raised here.
            SelectedDrawing.Remove(avaPlot);
            _drawings.Remove(SelectedDrawing);
            SelectedDrawing = null;
        }
    }

    /// <summary>
    /// Duplicate the selected drawing
    /// </summary>
    /// <returns>The duplicated drawing, or null if none selected</returns>
    public SelectableDrawingObject? DuplicateSelected()
    {
        if (SelectedDrawing == null)
            return null;

        var duplicatedSettings = SelectedDrawing.DrawingSettings.Clone();
        duplicatedSettings.Name += " (Copy)";

        // The cloned settings are not used and the method always returns null.
        return null;
    }
}
