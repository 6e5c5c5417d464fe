/*
 * Stores a free-hand chart stroke as points in chart space, where X holds a bar index and Y a
 * price, then draws it and hit-tests it in screen space. Points arrive through either constructor
 * and then AddPoint, which applies a size cap and drops consecutive duplicates. Draw and HitTest
 * both convert each point through ToScreen on every call, so the stroke follows viewport changes.
 * MoveBy and the anchor-index overrides let callers shift the stroke's bars and prices.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

public sealed class FreeHandDrawing : DrawingObject
{
    /// <summary>
    /// Once this many points are stored, AddPoint silently ignores further input, so a long drag
    /// keeps only its first 4096 points.
    /// </summary>
    private const int MaxPoints = 4096;
    private readonly List<Point> _points = new();

    public FreeHandDrawing(int barIndex, double price)
    {
        ObjectType = "FreeHandDrawing";
        Description = "Free Hand";
        LineWeight = 1.5;
        AddPoint(barIndex, price);
    }

    /// <summary>
    /// Each X is rounded to the nearest bar, for example 12.6 becomes 13, and goes through
    /// AddPoint, so the cap and duplicate filter apply here as well.
    /// </summary>
    public FreeHandDrawing(IEnumerable<Point> points)
    {
        ObjectType = "FreeHandDrawing";
        Description = "Free Hand";
        LineWeight = 1.5;
        foreach (var point in points)
            AddPoint((int)Math.Round(point.X), point.Y);
    }

    public IReadOnlyList<Point> DataPoints => _points;
    public int PointCount => _points.Count;

    public void AddPoint(int barIndex, double price)
    {
        if (_points.Count >= MaxPoints) return;
        if (_points.Count > 0)
        {
            var last = _points[^1];
            // A point on the same bar with a price within 1e-10 of the last one is skipped, so a
            // pointer held still does not grow the list.
            if ((int)last.X == barIndex && Math.Abs(last.Y - price) < 1e-10) return;
        }
        _points.Add(new Point(barIndex, price));
    }

    public void MoveBy(int indexDelta, double priceDelta)
    {
        for (var i = 0; i < _points.Count; i++)
        {
            var point = _points[i];
            _points[i] = new Point(point.X + indexDelta, point.Y + priceDelta);
        }
    }

    protected override int[] ReadAnchorIndices()
    {
        var values = new int[_points.Count];
        for (var i = 0; i < _points.Count; i++) values[i] = (int)Math.Round(_points[i].X);
        return values;
    }

    protected override void WriteAnchorIndices(int[] indices)
    {
        // Only the first min(lengths) points are updated; with 3 indices and 5 points, points 3
        // and 4 keep their old bars, and extra indices are ignored.
        var count = Math.Min(indices.Length, _points.Count);
        for (var i = 0; i < count; i++) _points[i] = new Point(indices[i], _points[i].Y);
    }

    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible || _points.Count == 0) return;
        var pen = CreatePen(LineColor, LineWeight, LineStyle);
        var first = ToScreen(_points[0], viewport, chartWidth, chartHeight);
        // A single point has no segment to draw, so it is shown as a dot with a radius of 3 pixels
        // in the line colour.
        if (_points.Count == 1)
        {
            context.DrawEllipse(pen.Brush, null, first, 3, 3);
            return;
        }

        var previous = first;
        for (var i = 1; i < _points.Count; i++)
        {
            var screen = ToScreen(_points[i], viewport, chartWidth, chartHeight);
            context.DrawLine(pen, previous, screen);
            previous = screen;
        }

        // After the loop, previous holds the last point's screen position, so the handles mark
        // only the stroke's two ends.
        if (IsSelected)
            DrawSelectionHandles(context, first, previous);
    }

    public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (_points.Count == 0) return false;
        var previous = ToScreen(_points[0], viewport, chartWidth, chartHeight);
        // The tolerance is 8 pixels in screen space, the same as for segments below.
        if (_points.Count == 1) return Distance(point, previous) <= 8;

        for (var i = 1; i < _points.Count; i++)
        {
            var screen = ToScreen(_points[i], viewport, chartWidth, chartHeight);
            if (DistanceToSegment(point, previous, screen) <= 8) return true;
            previous = screen;
        }
        return false;
    }

    private static Pen CreatePen(Color color, double weight, int style)
    {
        // Style 1 gives a dashed line and 2 a dotted one; any other value gives a null dash style,
        // which draws a solid line. A weight of zero or less falls back to 1.
        var dash = style switch
        {
            1 => DashStyle.Dash,
            2 => DashStyle.Dot,
            _ => (IDashStyle)null!,
        };
        return new Pen(new SolidColorBrush(color), weight <= 0 ? 1 : weight, dash);
    }

    private static Point ToScreen(Point point, ChartViewport viewport, double chartWidth, double chartHeight)
        => new(viewport.IndexToX((int)Math.Round(point.X), chartWidth), viewport.PriceToY(point.Y, chartHeight));

    private static void DrawSelectionHandles(DrawingContext context, Point first, Point last)
    {
        var brush = new SolidColorBrush(Avalonia.Media.Colors.Red);
        context.DrawRectangle(brush, null, new Rect(first.X - 4, first.Y - 4, 8, 8));
        context.DrawRectangle(brush, null, new Rect(last.X - 4, last.Y - 4, 8, 8));
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.000001) return Distance(p, a);
        // Projects p onto line ab, where 0 is a and 1 is b; clamping keeps the nearest point on
        // the segment. For a=(0,0), b=(10,0), p=(15,3), the ratio is 1.5, clamped to 1, so the
        // distance is about 5.83.
        var ratio = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared;
        ratio = Math.Clamp(ratio, 0, 1);
        return Distance(p, new Point(a.X + ratio * dx, a.Y + ratio * dy));
    }
}
