/*
 * Places a single text label at one chart point on the right Y axis, with an optional background
 * and one draggable handle at its position. Text, position, font size and background settings are
 * copied into fields at construction. UpdateControlPoint, Move, UpdateText and UpdatePosition each
 * update a field and the TextDrawingSettings together. Hit testing is a straight-line distance in
 * data units to the label's anchor.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

public class LabelDrawing : SelectableDrawingObject
{
    /// <summary>
    /// Read from the settings once, at construction; later changes to the settings do not reach
    /// this field.
    /// </summary>
    private readonly Color _backgroundColor;
    /// <summary>
    /// Set only in the constructor.
    /// </summary>
    private double _fontSize;
    private ScottPlot.Coordinates _position;
    /// <summary>
    /// Copied from the settings at construction, like the background colour.
    /// </summary>
    private bool _showBackground;
    private string _text;

    public LabelDrawing(ScottPlot.Coordinates position, string text, int fontSize) : base("Label", new TextDrawingSettings
    {
        Name = "Label",
        Position = position,
        Text = text,
        FontSize = fontSize
    })
    {
        // Reads the background choice from the settings just passed to the base.
        var settings = (TextDrawingSettings)DrawingSettings;
        _position = position;
        _text = text;
        _fontSize = fontSize;
        _showBackground = settings.ShowBackground;
        _backgroundColor = settings.BackgroundColor;
        StartPoint = position;
        EndPoint = position;
    }

    public override Dictionary<ControlPointType, Coordinates> GetControlPoints()
    {
        return new Dictionary<ControlPointType, Coordinates>
        {
            { ControlPointType.Start, _position }
        };
    }

    public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
    {
        // A label has one handle, so any point type moves the whole label.
        _position = newPosition;

        if (DrawingSettings is TextDrawingSettings settings)
        {
            settings.Position = _position;
        }
    }

    public override void Move(double deltaX, double deltaY)
    {
        _position = new ScottPlot.Coordinates(_position.X + deltaX, _position.Y + deltaY);

        if (DrawingSettings is TextDrawingSettings settings)
        {
            settings.Position = _position;
        }
    }

    protected override void InternalRender(AvaPlot avaPlot)
    {
        var text = avaPlot.Plot.Add.Text(_text, _position.X, _position.Y);

        // Use the Y-axis on the right
        text.Axes.YAxis = avaPlot.Plot.Axes.Right;

        // Apply drawing-specific settings
        text.LabelFontColor = Colors.White;
        text.LabelFontSize = (float)_fontSize;
        // MiddleCenter centres the text on the position, which is also where the handle is drawn.
        text.LabelAlignment = Alignment.MiddleCenter;

        if (_showBackground)
        {
            text.LabelBackgroundColor = _backgroundColor;
        }

        Plottable = text;

        // Apply base settings
        ApplySettings();
    }

    public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot)
    {
        var deltaX = point.X - _position.X;
        var deltaY = point.Y - _position.Y;
        // Euclidean distance in data units, not pixels: a point 3 along X and 4 along Y from the
        // anchor is 5 away.
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    protected override void ShowSelectionHighlight(AvaPlot avaPlot)
    {
        if (Plottable is Text text)
        {
            // Selection recolours the text cyan.
            text.LabelFontColor = Colors.Cyan;

            // Darken the background when one is shown
            if (_showBackground)
            {
                text.LabelBackgroundColor = Colors.Black;
            }
        }
    }

    internal protected override void ShowControlPoints(AvaPlot avaPlot)
    {
        // Clearing earlier markers first keeps repeated calls from stacking duplicates; a locked
        // label ends up with no handle.
        HideControlPoints(avaPlot);

        // Don't show control points for locked drawings
        if (DrawingSettings.IsLocked)
        {
            return;
        }

        _controlPointMarkers = new List<Scatter>();

        // The cast gives the collection expressions a target type, so the Scatter overload that
        // takes X and Y arrays is chosen.
        var position = avaPlot.Plot.Add.Scatter(
            (double[])[_position.X],
            [_position.Y]
        );

        position.Axes.YAxis = avaPlot.Plot.Axes.Right;
        position.Color = Colors.Cyan;
        position.MarkerSize = 12;
        position.MarkerShape = MarkerShape.OpenCircle;
        position.LineWidth = 2;
        _controlPointMarkers.Add(position);
    }

    public void UpdateText(string newText)
    {
        // Changes the text used by the next render and stores it in the settings.
        _text = newText;

        if (DrawingSettings is TextDrawingSettings settings)
        {
            settings.Text = newText;
        }
    }

    /// <summary>
    /// Moves the label to an absolute point and keeps the settings' Position in step.
    /// </summary>
    public void UpdatePosition(Coordinates newPosition)
    {
        _position = newPosition;

        if (DrawingSettings is TextDrawingSettings settings)
        {
            settings.Position = _position;
        }
    }
}
