/*
 * Defines chart drawings that are each built from two anchor points and drawn as ScottPlot scatter
 * lines or text labels bound to the right Y axis. TwoPointDrawing keeps the anchors in step in
 * three places during edits and moves: its own fields, the inherited StartPoint/EndPoint, and
 * LineDrawingSettings when the settings are of that type. It also records every plottable a render
 * adds in _parts, so Remove can take them all off the plot. Each subclass's InternalRender derives
 * its geometry from the two anchors, adds its parts, picks one part as Plottable and publishes the
 * list as AdditionalParts.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Generic;
using GARVARIA.UI.Views.ToolWindow.Chart.Models;
using GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models.Drawings
{
    /// <summary>
    /// Base class for two-point drawings.
    /// </summary>
    public abstract class TwoPointDrawing : SelectableDrawingObject
    {
        /// <summary>
        /// Anchors are in data coordinates, and their Y values are read against the right axis
        /// because every part is put on that axis.
        /// </summary>
        protected Coordinates _startPoint;
        protected Coordinates _endPoint;
        /// <summary>
        /// Holds each plottable this drawing has added, through AddLineScatter or text labels, so
        /// Remove can take every one of them off the plot.
        /// </summary>
        protected List<IPlottable> _parts = new();

        /// <summary>
        /// The anchors and display name go into a new LineDrawingSettings, so the settings match
        /// the anchors from the start.
        /// </summary>
        protected TwoPointDrawing(string type, Coordinates start, Coordinates end, string displayName) :
            base(type, new LineDrawingSettings { Name = displayName, StartPoint = start, EndPoint = end })
        {
            // The protected fields and the inherited StartPoint/EndPoint are both set here,
            // because the render code reads the fields.
            _startPoint = start;
            _endPoint = end;
            StartPoint = start;
            EndPoint = end;
        }

        /// <summary>
        /// Builds a new dictionary on each call, so changing the result does not move the drawing.
        /// </summary>
        public override Dictionary<ControlPointType, Coordinates> GetControlPoints() =>
            new() { { ControlPointType.Start, _startPoint }, { ControlPointType.End, _endPoint } };

        /// <summary>
        /// A pointType other than Start or End changes no anchor, but the settings are still
        /// rewritten with the current anchors.
        /// </summary>
        public override void UpdateControlPoint(ControlPointType pointType, Coordinates newPosition)
        {
            switch (pointType)
            {
                case ControlPointType.Start: _startPoint = newPosition; StartPoint = newPosition; break;
                case ControlPointType.End: _endPoint = newPosition; EndPoint = newPosition; break;
            }
            // Points are copied only when the settings are LineDrawingSettings; any other settings
            // type keeps its old points.
            if (DrawingSettings is LineDrawingSettings lineSet)
            {
                lineSet.StartPoint = _startPoint;
                lineSet.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Shifts both anchors by the same data-unit delta. For example, (10,100) and (20,110)
        /// moved by (5,-2) become (15,98) and (25,108). The method does not redraw the parts
        /// itself.
        /// </summary>
        public override void Move(double deltaX, double deltaY)
        {
            _startPoint = new Coordinates(_startPoint.X + deltaX, _startPoint.Y + deltaY);
            _endPoint = new Coordinates(_endPoint.X + deltaX, _endPoint.Y + deltaY);
            StartPoint = _startPoint;
            EndPoint = _endPoint;
            if (DrawingSettings is LineDrawingSettings lineSet)
            {
                lineSet.StartPoint = _startPoint;
                lineSet.EndPoint = _endPoint;
            }
        }

        /// <summary>
        /// Hit testing measures distance to the straight segment between the anchors, whatever
        /// shape a subclass draws. For ellipses, fans or grids, selection therefore follows that
        /// segment and not the drawn outline.
        /// </summary>
        public override double GetDistanceToPoint(Coordinates point, AvaPlot avaPlot) =>
            DistanceToLineSegment(point, _startPoint, _endPoint, avaPlot);

        /// <summary>
        /// Every part is removed and the list is emptied before the base class does its own
        /// cleanup, so a later render starts with no parts listed.
        /// </summary>
        public override void Remove(AvaPlot avaPlot)
        {
            foreach (var p in _parts)
                avaPlot.Plot.Remove(p);
            _parts.Clear();
            base.Remove(avaPlot);
        }

        /// <summary>
        /// Adds a marker-less scatter on the right axis. Its colour takes the settings' Opacity as
        /// alpha, and its thickness and pattern also come from the settings. Points are joined in
        /// array order, which is why closed shapes repeat their first point. Each scatter is
        /// registered in _parts.
        /// </summary>
        protected ScottPlot.Plottables.Scatter AddLineScatter(AvaPlot avaPlot, double[] xs, double[] ys)
        {
            var s = avaPlot.Plot.Add.Scatter(xs, ys);
            s.Axes.YAxis = avaPlot.Plot.Axes.Right;
            s.MarkerShape = ScottPlot.MarkerShape.None;
            s.Color = DrawingSettings.Color.WithAlpha(DrawingSettings.Opacity);
            s.LineWidth = DrawingSettings.Thickness;
            s.LineStyle.Pattern = DrawingSettings.LinePattern;
            _parts.Add(s);
            return s;
        }
    }

    /// <summary>
    /// Cycle Line drawing - vertical cycles.
    /// </summary>
    public class CycleLineDrawing : TwoPointDrawing
    {
        public CycleLineDrawing(Coordinates start, Coordinates end) :
            base("CycleLine", start, end, "Cycle Line") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The spacing is the horizontal gap between the anchors. When both anchors share an X,
            // it falls back to 1 data unit so the lines do not all stack at one X.
            double isp = Math.Abs(_endPoint.X - _startPoint.X);
            if (isp <= 0) isp = 1;
            double istart = Math.Min(_startPoint.X, _endPoint.X);
            // The view limits and the right-axis range are read at render time, so the lines
            // reflect the view as it is when drawn.
            var limits = avaPlot.Plot.Axes.GetLimits();
            var yRange = avaPlot.Plot.Axes.Right.Range;
            // Vertical lines start at the leftmost anchor and repeat every spacing. The loop stops
            // after 20 lines or once a line would pass the right edge of the view. For example,
            // anchors at X 10 and 14 give lines at 10, 14, 18 and so on.
            for (int i = 0; i < 20; i++)
            {
                double x = istart + i * isp;
                if (x > limits.Right) break;
                var sc = AddLineScatter(avaPlot, new[] { x, x }, new[] { yRange.Min, yRange.Max });
                // The first line added becomes Plottable only if none is set yet.
                if (Plottable == null) Plottable = sc;
            }
            // The anchor segment itself is also drawn over the vertical lines.
            var masSc = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            if (Plottable == null) Plottable = masSc;
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Andrews Pitchfork drawing.
    /// </summary>
    public class AndrewsPitchforkDrawing : TwoPointDrawing
    {
        public AndrewsPitchforkDrawing(Coordinates start, Coordinates end) :
            base("AndrewsPitchfork", start, end, "Andrews Pitchfork") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Example with start (0,0) and end (10,4). The midpoint extends the end by half the
            // anchor vector, giving (15,6). The pivot is halfway between the end and that
            // midpoint, giving (12.5,5). The offset from start to pivot is (12.5,5).
            double dx = _endPoint.X - _startPoint.X;
            double dy = _endPoint.Y - _startPoint.Y;

            double midX = _endPoint.X + dx * 0.5;
            double midY = _endPoint.Y + dy * 0.5;
            double pivotX = (_endPoint.X + midX) / 2;
            double pivotY = (_endPoint.Y + midY) / 2;

            double offX = pivotX - _startPoint.X;
            double offY = pivotY - _startPoint.Y;

            // The three tines all run along the start-to-pivot offset. In the example, the first
            // goes from (0,0) to (25,10), the next from (10,4) to (22.5,9), and the third from
            // (15,6) to (27.5,11).
            var upper = AddLineScatter(avaPlot, new[] { _startPoint.X, pivotX + offX }, new[] { _startPoint.Y, pivotY + offY });
            Plottable = upper;

            double ll2X = _endPoint.X + offX, ll2Y = _endPoint.Y + offY;
            var lower = AddLineScatter(avaPlot, new[] { _endPoint.X, ll2X }, new[] { _endPoint.Y, ll2Y });

            double ul2X = midX + offX, ul2Y = midY + offY;
            var middle = AddLineScatter(avaPlot, new[] { midX, ul2X }, new[] { midY, ul2Y });

            // The median joins the end anchor to the computed midpoint, which in the example runs
            // from (10,4) to (15,6).
            var median = AddLineScatter(avaPlot, new[] { _endPoint.X, midX }, new[] { _endPoint.Y, midY });

            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Ellipse drawing.
    /// </summary>
    public class EllipseDrawing : TwoPointDrawing
    {
        public EllipseDrawing(Coordinates start, Coordinates end) :
            base("Ellipse", start, end, "Ellipse") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The ellipse fits inside the box spanned by the anchors. Anchors (0,0) and (10,4)
            // give centre (5,2), rx 5 and ry 2. A zero radius is replaced by 1 data unit.
            double cx = (_startPoint.X + _endPoint.X) / 2;
            double cy = (_startPoint.Y + _endPoint.Y) / 2;
            double rx = Math.Abs(_endPoint.X - _startPoint.X) / 2;
            double ry = Math.Abs(_endPoint.Y - _startPoint.Y) / 2;
            if (rx <= 0) rx = 1; if (ry <= 0) ry = 1;
            // There are 65 samples because i runs from 0 through 64. The last sample sits at angle
            // 2π and lands on the first, which closes the outline.
            double[] xs = new double[65], ys = new double[65];
            for (int i = 0; i <= 64; i++)
            {
                double a = i * 2 * Math.PI / 64;
                xs[i] = cx + rx * Math.Cos(a);
                ys[i] = cy + ry * Math.Sin(a);
            }
            var sc = AddLineScatter(avaPlot, xs, ys);
            Plottable = sc;
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Triangle drawing.
    /// </summary>
    public class TriangleDrawing : TwoPointDrawing
    {
        public TriangleDrawing(Coordinates start, Coordinates end) :
            base("Triangle", start, end, "Triangle") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The third vertex takes the end's X and the start's Y, so the right angle sits there
            // and two sides are axis-aligned.
            var third = new Coordinates(_endPoint.X, _startPoint.Y);
            // The start point is repeated at the end to close the outline.
            var sc = AddLineScatter(avaPlot,
                new[] { _startPoint.X, _endPoint.X, third.X, _startPoint.X },
                new[] { _startPoint.Y, _endPoint.Y, third.Y, _startPoint.Y });
            Plottable = sc;
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Rectangle drawing.
    /// </summary>
    public class RectangleDrawing : TwoPointDrawing
    {
        public RectangleDrawing(Coordinates start, Coordinates end) :
            base("Rectangle", start, end, "Rectangle") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The corners are listed in order around an axis-aligned box, with the first corner
            // repeated to close it.
            double[] xs = { _startPoint.X, _endPoint.X, _endPoint.X, _startPoint.X, _startPoint.X };
            double[] ys = { _startPoint.Y, _startPoint.Y, _endPoint.Y, _endPoint.Y, _startPoint.Y };
            var sc = AddLineScatter(avaPlot, xs, ys);
            Plottable = sc;
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Elliott Motive (5-wave) drawing.
    /// </summary>
    public class ElliottMotiveDrawing : TwoPointDrawing
    {
        public ElliottMotiveDrawing(Coordinates start, Coordinates end) :
            base("ElliottMotive", start, end, "Elliott Motive") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The anchor segment is split into five equal steps, giving six evenly spaced points
            // whose first and last are the anchors.
            double dx = (_endPoint.X - _startPoint.X) / 5;
            double dy = (_endPoint.Y - _startPoint.Y) / 5;
            var pts = new Coordinates[6];
            for (int i = 0; i < 6; i++)
                pts[i] = new Coordinates(_startPoint.X + i * dx, _startPoint.Y + i * dy);
            // The offset grows with the vertical step. The added 1 keeps the zigzag visible when
            // the anchors share a Y.
            double oy = Math.Abs(dy) * 0.6 + 1;
            // Points 1 to 4 alternate up and down by factors 1, 0.5, 1.2 and 0.7 of the offset.
            // Example with start (0,0) and end (50,100): dx 10, dy 20 and offset 13 give (10,33),
            // (20,33.5), (30,75.6), (40,70.9), and finally (50,100).
            pts[1] = new Coordinates(pts[1].X, pts[1].Y + oy);
            pts[2] = new Coordinates(pts[2].X, pts[2].Y - oy * 0.5);
            pts[3] = new Coordinates(pts[3].X, pts[3].Y + oy * 1.2);
            pts[4] = new Coordinates(pts[4].X, pts[4].Y - oy * 0.7);
            var xs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pts, p => p.X));
            var ys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pts, p => p.Y));
            var sc = AddLineScatter(avaPlot, xs, ys);
            Plottable = sc;
            var lbl = new[] { "1", "2", "3", "4", "5" };
            // Labels "1" to "5" go on points 1 to 5, and the start point is left unlabelled. The
            // label colour is the plain settings colour, without the opacity.
            for (int i = 1; i < 6; i++)
            {
                var text = avaPlot.Plot.Add.Text(lbl[i - 1], pts[i].X, pts[i].Y);
                text.Axes.YAxis = avaPlot.Plot.Axes.Right;
                text.LabelFontColor = DrawingSettings.Color;
                _parts.Add(text);
            }
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Elliott Corrective (3-wave) drawing.
    /// </summary>
    public class ElliottCorrectiveDrawing : TwoPointDrawing
    {
        public ElliottCorrectiveDrawing(Coordinates start, Coordinates end) :
            base("ElliottCorrective", start, end, "Elliott Corrective Wave") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Works like the motive drawing but in thirds. With start (0,0) and end (30,60): dx
            // 10, dy 20 and offset 13 give (10,33), (20,30.9) and the end (30,60).
            double dx = (_endPoint.X - _startPoint.X) / 3;
            double dy = (_endPoint.Y - _startPoint.Y) / 3;
            double oy = Math.Abs(dy) * 0.6 + 1;
            var pts = new Coordinates[4];
            pts[0] = _startPoint;
            pts[1] = new Coordinates(_startPoint.X + dx, _startPoint.Y + dy + oy);
            pts[2] = new Coordinates(_startPoint.X + 2 * dx, _startPoint.Y + 2 * dy - oy * 0.7);
            pts[3] = _endPoint;
            double[] xs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pts, p => p.X));
            double[] ys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pts, p => p.Y));
            var sc = AddLineScatter(avaPlot, xs, ys);
            Plottable = sc;
            var lbl = new[] { "A", "B", "C" };
            // A, B and C label points 1 to 3, so C sits on the end anchor.
            for (int i = 1; i < 4; i++)
            {
                var text = avaPlot.Plot.Add.Text(lbl[i - 1], pts[i].X, pts[i].Y);
                text.Axes.YAxis = avaPlot.Plot.Axes.Right;
                text.LabelFontColor = DrawingSettings.Color;
                _parts.Add(text);
            }
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Fibonacci Arcs drawing.
    /// </summary>
    public class FibonacciArcsDrawing : TwoPointDrawing
    {
        public FibonacciArcsDrawing(Coordinates start, Coordinates end) :
            base("FibonacciArcs", start, end, "Fibonacci Arcs") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The radius base is the straight distance between the anchors in data units, mixing X
            // and Y units. It falls back to 1 when the anchors coincide.
            double d = Math.Sqrt(Math.Pow(_endPoint.X - _startPoint.X, 2) + Math.Pow(_endPoint.Y - _startPoint.Y, 2));
            if (d <= 0) d = 1;
            double[] fprs = { 0.382, 0.5, 0.618 };
            foreach (var r in fprs)
            {
                // The radii are 0.382, 0.5 and 0.618 of that distance, so a distance of 100 gives
                // 38.2, 50 and 61.8.
                double rad = d * r;
                double[] xs = new double[65], ys = new double[65];
                for (int i = 0; i <= 64; i++)
                {
                    // Angles run from π to 2π, where the sine is non-positive, so each arc is the
                    // half-circle below the start anchor.
                    double a = Math.PI + i * Math.PI / 64;
                    xs[i] = _startPoint.X + rad * Math.Cos(a);
                    ys[i] = _startPoint.Y + rad * Math.Sin(a);
                }
                var p = AddLineScatter(avaPlot, xs, ys);
                if (Plottable == null) Plottable = p;
            }
            var s = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            if (Plottable == null) Plottable = s;
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Fibonacci Time Zone drawing.
    /// </summary>
    public class FibonacciTimeZoneDrawing : TwoPointDrawing
    {
        private static readonly double[] FibNumbers = { 1, 2, 3, 5, 8, 13, 21, 34, 55 };

        public FibonacciTimeZoneDrawing(Coordinates start, Coordinates end) :
            base("FibonacciTimeZone", start, end, "Fibonacci Time Zone") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The unit spacing is the horizontal gap between the anchors, or 1 when they share an
            // X.
            double isp = Math.Abs(_endPoint.X - _startPoint.X);
            if (isp <= 0) isp = 1;
            var yr = avaPlot.Plot.Axes.Right.Range;
            foreach (double n in FibNumbers)
            {
                // Lines always extend to the right of the start, whatever side the end is on.
                // Start 100 with end 90 gives spacing 10 and lines at 110, 120, 130, 150 and on up
                // to 650. There is no cutoff at the view edge, so all nine lines are added.
                double x = _startPoint.X + n * isp;
                var sc = AddLineScatter(avaPlot, new[] { x, x }, new[] { yr.Min, yr.Max });
                if (Plottable == null) Plottable = sc;
            }
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Gann Fan drawing.
    /// </summary>
    public class GannFanDrawing : TwoPointDrawing
    {
        private static readonly double[] Angles = { 8.0, 4.0, 2.0, 1.0, 0.5, 0.25, 0.125 };

        public GannFanDrawing(Coordinates start, Coordinates end) :
            base("GannFan", start, end, "Gann Fan") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Zero extents fall back to 1, and the direction follows whether the end is at or
            // above the start.
            double dx = Math.Abs(_endPoint.X - _startPoint.X);
            double dy = Math.Abs(_endPoint.Y - _startPoint.Y);
            if (dx <= 0) dx = 1; if (dy <= 0) dy = 1;
            int dir = (_endPoint.Y >= _startPoint.Y) ? 1 : -1;
            foreach (var a in Angles)
            {
                // Every ray ends at twice the horizontal extent to the right, and its rise is
                // scaled by the ratio. With dx 10, dy 5 and an upward end, ratio 1 ends at (+20,
                // +10) and ratio 8 at (+20, +80).
                double ex = _startPoint.X + dx * 2;
                double ey = _startPoint.Y + dir * dy * 2 * a;
                var s = AddLineScatter(avaPlot, new[] { _startPoint.X, ex }, new[] { _startPoint.Y, ey });
                if (Plottable == null) Plottable = s;
            }
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Gann Grid drawing.
    /// </summary>
    public class GannGridDrawing : TwoPointDrawing
    {
        public GannGridDrawing(Coordinates start, Coordinates end) :
            base("GannGrid", start, end, "Gann Grid") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Zero extents fall back to 1 data unit.
            double dx = Math.Abs(_endPoint.X - _startPoint.X);
            double dy = Math.Abs(_endPoint.Y - _startPoint.Y);
            if (dx <= 0) dx = 1; if (dy <= 0) dy = 1;
            // Eleven offsets from -5 to 5 each add two segments starting at the start's Y. Both
            // span three box-widths to the right, one rising three box-heights and one falling
            // three. That makes 22 scatters in total.
            for (int i = -5; i <= 5; i++)
            {
                double off = i * dx;
                var h = AddLineScatter(avaPlot, new[] { _startPoint.X + off, _startPoint.X + off + dx * 3 }, new[] { _startPoint.Y, _startPoint.Y + dy * 3 });
                if (Plottable == null) Plottable = h;
                var v = AddLineScatter(avaPlot, new[] { _startPoint.X + off, _startPoint.X + off + dx * 3 }, new[] { _startPoint.Y, _startPoint.Y - dy * 3 });
            }
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Gann Line drawing.
    /// </summary>
    public class GannLineDrawing : TwoPointDrawing
    {
        public GannLineDrawing(Coordinates start, Coordinates end) :
            base("GannLine", start, end, "Gann Line") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            var line = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            Plottable = line;
            double mx = (_startPoint.X + _endPoint.X) / 2;
            double my = (_startPoint.Y + _endPoint.Y) / 2;
            // The "1x1" label is fixed text placed at the segment midpoint, and it does not depend
            // on the slope.
            var text = avaPlot.Plot.Add.Text("1x1", mx, my);
            text.Axes.YAxis = avaPlot.Plot.Axes.Right;
            text.LabelFontColor = DrawingSettings.Color;
            _parts.Add(text);
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Standard Deviation Channel drawing.
    /// </summary>
    public class StandardDeviationChannelDrawing : TwoPointDrawing
    {
        public StandardDeviationChannelDrawing(Coordinates start, Coordinates end) :
            base("StdDevChannel", start, end, "Standard Deviation Channel") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // The band width comes only from the anchors' vertical gap, with no data fitting. A
            // gap of 30 gives 0.33·30+0.5 = 10.4 above and below the midline.
            double rad = Math.Abs(_endPoint.Y - _startPoint.Y) * 0.33 + 0.5;
            var mid = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            Plottable = mid;
            var u = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y + rad, _endPoint.Y + rad });
            var l = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y - rad, _endPoint.Y - rad });
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Linear Regression Channel drawing.
    /// </summary>
    public class LinearRegressionChannelDrawing : TwoPointDrawing
    {
        public LinearRegressionChannelDrawing(Coordinates start, Coordinates end) :
            base("LinearRegChannel", start, end, "Linear Regression Channel") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            // Same layout as the standard deviation channel, but with half the vertical gap plus
            // 0.5. A gap of 30 gives 15.5.
            double rad = Math.Abs(_endPoint.Y - _startPoint.Y) * 0.5 + 0.5;
            var mid = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            Plottable = mid;
            var u = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y + rad, _endPoint.Y + rad });
            var l = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y - rad, _endPoint.Y - rad });
            AdditionalParts = _parts;
        }
    }

    /// <summary>
    /// Trendline by Angle drawing.
    /// </summary>
    public class TrendlineByAngleDrawing : TwoPointDrawing
    {
        public TrendlineByAngleDrawing(Coordinates start, Coordinates end) :
            base("TrendlineByAngle", start, end, "Trendline by Angle") { }

        protected override void InternalRender(AvaPlot avaPlot)
        {
            var line = AddLineScatter(avaPlot, new[] { _startPoint.X, _endPoint.X }, new[] { _startPoint.Y, _endPoint.Y });
            Plottable = line;
            double ux = _endPoint.X - _startPoint.X;
            // The angle comes from Atan2 on data-unit deltas and is converted to degrees in
            // -180..180. It can therefore differ from the angle seen on screen. A delta of (10,10)
            // shows "45.0°" at the end anchor.
            double ang = Math.Atan2(_endPoint.Y - _startPoint.Y, ux) * 180 / Math.PI;
            var text = avaPlot.Plot.Add.Text($"{ang:0.0}°", _endPoint.X, _endPoint.Y);
            text.Axes.YAxis = avaPlot.Plot.Axes.Right;
            text.LabelFontColor = DrawingSettings.Color;
            _parts.Add(text);
            AdditionalParts = _parts;
        }
    }
}
