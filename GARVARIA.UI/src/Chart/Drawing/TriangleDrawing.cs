/*
 * Draws a filled, outlined triangle from three vertices. Each vertex is stored as an Avalonia
 * Point whose X holds a candle index and whose Y holds a price, not pixels. Draw and HitTest
 * convert each vertex through the viewport, truncating X to an int first. The anchor read/write
 * pair exposes only the three X values, and hit testing uses the triangle's bounding box instead
 * of its exact outline.
 */
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// 三角形绘图工具 - 用指定的三个点绘制三角形
/// </summary>
public class TriangleDrawing : DrawingObject
{
    public TriangleDrawing(Avalonia.Point p1, Avalonia.Point p2, Avalonia.Point p3)
    {
        ObjectType = "Triangle";
        Description = "Triangle";
        Point1 = p1;
        Point2 = p2;
        Point3 = p3;
    }
    
    /// <summary>三角形的第一个顶点</summary>
    public Avalonia.Point Point1 { get; set; }
    /// <summary>三角形的第二个顶点</summary>
    public Avalonia.Point Point2 { get; set; }
    /// <summary>三角形的第三个顶点</summary>
    public Avalonia.Point Point3 { get; set; }
    
    /// <summary>三角形的背景填充颜色</summary>
    public Color FillColor { get; set; } = Color.FromArgb(30, 100, 100, 255);

    /// <inheritdoc />
    protected override int[] ReadAnchorIndices() => [(int)Point1.X, (int)Point2.X, (int)Point3.X];

    /// <inheritdoc />
    protected override void WriteAnchorIndices(int[] indices)
    {
        // A new Point is built for each vertex because Point's coordinates cannot be set in place.
        // The price in Y is carried over unchanged.
        Point1 = new Avalonia.Point(indices[0], Point1.Y);
        Point2 = new Avalonia.Point(indices[1], Point2.Y);
        Point3 = new Avalonia.Point(indices[2], Point3.Y);
    }
    
    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        
        // The cast truncates toward zero, so a fractional X such as 12.7 is drawn at candle 12,
        // the same value ReadAnchorIndices reports.
        double x1 = viewport.IndexToX((int)Point1.X, chartWidth, 0);
        double y1 = viewport.PriceToY(Point1.Y, chartHeight);
        double x2 = viewport.IndexToX((int)Point2.X, chartWidth, 0);
        double y2 = viewport.PriceToY(Point2.Y, chartHeight);
        double x3 = viewport.IndexToX((int)Point3.X, chartWidth, 0);
        double y3 = viewport.PriceToY(Point3.Y, chartHeight);
        
        var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
        var brush = new SolidColorBrush(FillColor);
        var path = new PathGeometry();
        // IsClosed adds the closing edge back to the first vertex, so only two line segments are
        // added; IsFilled lets FillColor paint the interior.
        var figure = new PathFigure
        {
            StartPoint = new Avalonia.Point(x1, y1),
            IsClosed = true,
            IsFilled = true
        };
        figure.Segments.Add(new LineSegment { Point = new Avalonia.Point(x2, y2) });
        figure.Segments.Add(new LineSegment { Point = new Avalonia.Point(x3, y3) });
        path.Figures.Add(figure);
        
        context.DrawGeometry(brush, pen, path);
        
        if (IsSelected)
        {
            // One handle is drawn for each of the three vertices, at their pixel positions.
            DrawSelectionHandles(context, x1, y1, x2, y2, x3, y3);
        }
    }
    
    private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        var brush = new SolidColorBrush(Avalonia.Media.Colors.Red);
        double size = 4;
        context.DrawRectangle(brush, null, new Avalonia.Rect(x1 - size, y1 - size, size * 2, size * 2));
        context.DrawRectangle(brush, null, new Avalonia.Rect(x2 - size, y2 - size, size * 2, size * 2));
        context.DrawRectangle(brush, null, new Avalonia.Rect(x3 - size, y3 - size, size * 2, size * 2));
    }
    
    public override bool HitTest(Avalonia.Point point, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        double x1 = viewport.IndexToX((int)Point1.X, chartWidth, 0);
        double y1 = viewport.PriceToY(Point1.Y, chartHeight);
        double x2 = viewport.IndexToX((int)Point2.X, chartWidth, 0);
        double y2 = viewport.PriceToY(Point2.Y, chartHeight);
        double x3 = viewport.IndexToX((int)Point3.X, chartWidth, 0);
        double y3 = viewport.PriceToY(Point3.Y, chartHeight);
        
        // This is a bounding box test. Any point inside the axis-aligned box around the vertices
        // counts as a hit, including the corners of the box that lie outside the triangle.
        // Example: vertices (0,0), (100,0) and (0,100) make the point (90,90) a hit although it is
        // outside the triangle.
        double minX = Math.Min(x1, Math.Min(x2, x3));
        double maxX = Math.Max(x1, Math.Max(x2, x3));
        double minY = Math.Min(y1, Math.Min(y2, y3));
        double maxY = Math.Max(y1, Math.Max(y2, y3));
        
        return point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY;
    }
}
