using System;
using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Base class for selectable and interactive drawing objects
/// </summary>
public abstract class SelectableDrawingObject: DrawingObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Tolerance is in screen pixels, so how easy a drawing is to pick does not depend on zoom
    /// level.
    /// </summary>
    protected const double HIT_TOLERANCE_PIXELS = 10;
    protected List<Scatter>? _controlPointMarkers;
    protected Scatter? _selectionHighlight;

    protected SelectableDrawingObject(string type, DrawingSettingsBase settings) 
        : base(null, type, settings.Color)
    {
        // The base colour is taken once at construction; later colour changes reach the plot only
        // through ApplySettings.
        DrawingSettings = settings;
    }

    /// <summary>
    /// Whether the drawing is currently being dragged
    /// </summary>
    public bool IsDragging { get; set; } = false;

    /// <summary>
    /// Whether the drawing is currently being edited (control point visible)
    /// </summary>
    public bool IsEditing { get; set; } = false;

    /// <summary>
    /// Whether the drawing is currently hovered
    /// </summary>
    public bool IsHovered { get; set; } = false;

    /// <summary>
    /// Settings for the drawing (persistent across subclasses)
    /// </summary>
    public DrawingSettingsBase DrawingSettings { get; set; }

    /// <summary>
    /// Remove the drawing and clean up associated objects
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public override void Remove(AvaPlot avaPlot)
    {
        lock (avaPlot.Plot.Sync)
        {
            HideControlPoints(avaPlot);
            HideSelectionHighlight(avaPlot);
            base.Remove(avaPlot);
        }
    }

    /// <summary>
    /// Get all control points of this drawing for hit testing and manipulation
    /// </summary>
    /// <returns>Dictionary of control point names and their coordinates</returns>
    public abstract Dictionary<ControlPointType, Coordinates> GetControlPoints();

    /// <summary>
    /// Update a control point position
    /// </summary>
    /// <param name="pointType">The type of point to update</param>
    /// <param name="newPosition">New position in data coordinates</param>
    public abstract void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition);

    /// <summary>
    /// Move the entire drawing by a delta offset
    /// </summary>
    /// <param name="deltaX">X offset</param>
    /// <param name="deltaY">Y offset</param>
    public abstract void Move(double deltaX, double deltaY);

    /// <summary>
    /// Render the drawing on the plot
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public void Render(AvaPlot avaPlot)
    {
        lock (avaPlot.Plot.Sync)
        {
            // Every render removes all existing plottables first, so calling it repeatedly never
            // stacks duplicates, and hidden drawings end up with nothing on the plot.
            if (Plottable != null)
            {
                avaPlot.Plot.Remove(Plottable);
                Plottable = null;
            }

            if (AdditionalParts != null)
            {
                foreach (var part in AdditionalParts)
                {
                    avaPlot.Plot.Remove(part);
                }
                AdditionalParts.Clear();
            }

            if (!DrawingSettings.IsVisible)
                return;

            InternalRender(avaPlot);
        }
    }

    /// <summary>
    /// Internal render method to be implemented by subclasses
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    protected abstract void InternalRender(AvaPlot avaPlot);

    /// <summary>
    /// Select this drawing and show interaction elements
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public virtual void Select(AvaPlot avaPlot)
    {
        IsSelected = true;
        // Render runs before the highlight, so the handles are added after the drawing and sit
        // above it.
        Render(avaPlot);
        ShowSelectionHighlight(avaPlot);
        ShowControlPoints(avaPlot);
        UpdateDrawingVisualState(avaPlot);
    }

    /// <summary>
    /// Deselect this drawing and hide interaction elements
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    public virtual void Deselect(AvaPlot avaPlot)
    {
        IsSelected = false;
        Render(avaPlot);
        HideSelectionHighlight(avaPlot);
        HideControlPoints(avaPlot);
        UpdateDrawingVisualState(avaPlot);
    }

    /// <summary>
    /// Show control points for editing
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    internal protected virtual void ShowControlPoints(AvaPlot avaPlot)
    {
        // Existing markers are removed first, so calling this on every drag frame does not pile up
        // markers.
        HideControlPoints(avaPlot);
        
        // Don't show control points if locked
        if (DrawingSettings.IsLocked) return;

        _controlPointMarkers = [];
        var points = GetControlPoints();
        
        foreach (var (_, point) in points)
        {
            var marker = avaPlot.Plot.Add.Scatter(new[] { point.X }, new[] { point.Y });
            // Markers use the right Y axis, matching the Bottom and Right axes used for pixel
            // conversion in hit tests.
            marker.Axes.YAxis = avaPlot.Plot.Axes.Right;
            marker.Color = Colors.Cyan;
            marker.MarkerSize = 12;
            marker.MarkerShape = MarkerShape.OpenCircle;
            marker.LineWidth = 2;
            _controlPointMarkers.Add(marker);
        }
    }

    /// <summary>
    /// Hide control points
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    internal protected virtual void HideControlPoints(AvaPlot avaPlot)
    {
        if (_controlPointMarkers != null)
        {
            foreach (var marker in _controlPointMarkers)
            {
                avaPlot.Plot.Remove(marker);
            }
            _controlPointMarkers = null;
        }
    }

    /// <summary>
    /// Show selection highlight (glow effect)
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    protected virtual void ShowSelectionHighlight(AvaPlot avaPlot)
    {
        // Default implementation - subclasses can override for custom highlights
    }

    /// <summary>
    /// Hide selection highlight
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    protected virtual void HideSelectionHighlight(AvaPlot avaPlot)
    {
        if (_selectionHighlight != null)
        {
            avaPlot.Plot.Remove(_selectionHighlight);
            _selectionHighlight = null;
        }
    }

    /// <summary>
    /// Update the visual state of the main drawing based on selection and settings
    /// </summary>
    /// <param name="avaPlot">The plot control</param>
    protected virtual void UpdateDrawingVisualState(AvaPlot avaPlot)
    {
        if (Plottable == null) return;

        // Apply actual settings first
        ApplySettings();

        // Selection highlighting - make line more prominent when selected
        if (IsSelected && !DrawingSettings.IsLocked)
        {
            if (Plottable is Scatter scatter)
            {
                // Increase line width for more prominent selection highlight
                scatter.LineWidth = DrawingSettings.Thickness * 1.5f;
            }
        }
    }

    /// <summary>
    /// Apply current settings to the plottable object
    /// </summary>
    protected virtual void ApplySettings()
    {
        if (Plottable == null) return;

        // Apply color with opacity
        var color = DrawingSettings.Color.WithAlpha((float)DrawingSettings.Opacity);

        if (Plottable is Scatter scatter)
        {
            scatter.Color = color;
            scatter.LineWidth = DrawingSettings.Thickness;
            scatter.LineStyle.Pattern = DrawingSettings.LinePattern;
        }
        else if (Plottable is HorizontalLine hLine)
        {
            hLine.Color = color;
            hLine.LineWidth = DrawingSettings.Thickness;
            hLine.LinePattern = DrawingSettings.LinePattern;
        }
        else if (Plottable is VerticalLine vLine)
        {
            vLine.Color = color;
            vLine.LineWidth = DrawingSettings.Thickness;
            vLine.LinePattern = DrawingSettings.LinePattern;
        }
    }

    /// <summary>
    /// Check if a point hits this drawing (for selection)
    /// </summary>
    /// <param name="point">Point to test in data coordinates</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>True if the point hits this drawing</returns>
    public virtual bool HitTest(Coordinates point, AvaPlot avaPlot)
    {
        var distance = GetDistanceToPoint(point, avaPlot);
        return distance < HIT_TOLERANCE_PIXELS;
    }

    /// <summary>
    /// Get the control point at the given position
    /// </summary>
    /// <param name="point">Point to test in data coordinates</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>Control point type if hit, null otherwise</returns>
    public virtual ControlPointType? GetControlPointAt(Coordinates point, AvaPlot avaPlot)
    {
        // Handles can be grabbed only on a selected, unlocked drawing, which matches when
        // ShowControlPoints draws them.
        if (DrawingSettings.IsLocked || !IsSelected)
            return null;

        var plot = avaPlot.Plot;
        var points = GetControlPoints();

        // The first control point within tolerance is returned, not the nearest, so dictionary
        // order decides between handles that overlap.
        foreach (var (pointType, controlPoint) in points)
        {
            var pixel = plot.GetPixel(point, plot.Axes.Bottom, plot.Axes.Right);
            var controlPixel = plot.GetPixel(controlPoint, plot.Axes.Bottom, plot.Axes.Right);
            var distance = Math.Sqrt(Math.Pow(pixel.X - controlPixel.X, 2) + 
                                   Math.Pow(pixel.Y - controlPixel.Y, 2));

            if (distance < HIT_TOLERANCE_PIXELS)
            {
                return pointType;
            }
        }

        return null;
    }

    /// <summary>
    /// Get distance from a point to this drawing in pixel coordinates
    /// </summary>
    /// <param name="point">Point to measure from</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>Distance in pixels</returns>
    public abstract double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot);

    /// <summary>
    /// Check if a point hits any text associated with this drawing (for selection)
    /// </summary>
    /// <param name="point">Point to test in data coordinates</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>True if the point hits text</returns>
    public virtual bool HitTestText(Coordinates point, AvaPlot avaPlot)
    {
        if (AdditionalParts == null || AdditionalParts.Count == 0)
            return false;

        var plot = avaPlot.Plot;
        
        foreach (var part in AdditionalParts)
        {
            var type = part.GetType();
            // Text parts are matched by type name, and their location is read by reflection
            // through a property named Location.
            if (type.Name == "Text" || (type.FullName?.Contains("ScottPlot.Plottables.Text") ?? false))
            {
                // Determine bounding box for text hit test.
                // For simplicity, we check if point is within a rough radius of the text location
                // or if it hits the label bounds if possible.
                
                // Get text location if possible (ScottPlot 5 Text has Location coordinates)
                var locationProperty = type.GetProperty("Location");
                if (locationProperty != null)
                {
                    var pos = (Coordinates)locationProperty.GetValue(part)!;
                    var pixel = plot.GetPixel(point, plot.Axes.Bottom, plot.Axes.Right);
                    var textPixel = plot.GetPixel(pos, plot.Axes.Bottom, plot.Axes.Right);
                    
                    // Simple 30px hit tolerance for text
                    double distance = Math.Sqrt(Math.Pow(pixel.X - textPixel.X, 2) + Math.Pow(pixel.Y - textPixel.Y, 2));
                    // Text gets a radius of 30 pixels, larger than the line tolerance, because the
                    // anchor is one point and the label extends around it.
                    if (distance < 30) return true;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Calculate distance from point to line segment
    /// </summary>
    /// <param name="point">Point to test</param>
    /// <param name="lineStart">Line start point</param>
    /// <param name="lineEnd">Line end point</param>
    /// <param name="avaPlot">The plot control</param>
    /// <returns>Distance in pixels</returns>
    protected double DistanceToLineSegment(Coordinates point, Coordinates lineStart, Coordinates lineEnd, AvaPlot avaPlot)
    {
        var plot = avaPlot.Plot;
        var pixel = plot.GetPixel(point, plot.Axes.Bottom, plot.Axes.Right);
        var startPixel = plot.GetPixel(lineStart, plot.Axes.Bottom, plot.Axes.Right);
        var endPixel = plot.GetPixel(lineEnd, plot.Axes.Bottom, plot.Axes.Right);

        // Vector from start to end
        var dx = endPixel.X - startPixel.X;
        var dy = endPixel.Y - startPixel.Y;

        // A segment of zero length would make the projection below divide by zero, so the distance
        // to the single point is returned instead.
        if (dx == 0 && dy == 0)
        {
            // Line is actually a single point
            return Math.Sqrt(Math.Pow(pixel.X - startPixel.X, 2) + Math.Pow(pixel.Y - startPixel.Y, 2));
        }

        // Project the point onto the line
        var t = Math.Max(0, Math.Min(1, ((pixel.X - startPixel.X) * dx + (pixel.Y - startPixel.Y) * dy) / (dx * dx + dy * dy)));

        var projectionX = startPixel.X + t * dx;
        var projectionY = startPixel.Y + t * dy;

        return Math.Sqrt(Math.Pow(pixel.X - projectionX, 2) + Math.Pow(pixel.Y - projectionY, 2));
    }
}
