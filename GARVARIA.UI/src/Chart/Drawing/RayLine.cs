/*
 * Draws a ray that starts at one anchor, passes through the second, and runs on to the left or
 * right edge of the chart. When both anchors share an x, it runs straight up or down instead.
 * Anchors are a candle index plus a price, mapped to pixels through the viewport. Hit testing
 * measures the distance to the half-line from the start point through the end point, so the area
 * behind the start point does not count.
 */
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// 射线 - 只向单侧延伸的直线
/// </summary>
public class RayLine : DrawingObject
{
    public RayLine(int startIndex, double startPrice, int endIndex, double endPrice)
    {
        ObjectType = "Ray";
        Description = "Ray Line";
        StartIndex = startIndex;
        StartPrice = startPrice;
        EndIndex = endIndex;
        EndPrice = endPrice;
    }
    
    /// <summary>射线的起点K线索引</summary>
    public int StartIndex { get; set; }
    /// <summary>射线的起点价格</summary>
    public double StartPrice { get; set; }
    /// <summary>射线方向点的K线索引</summary>
    public int EndIndex { get; set; }
    /// <summary>射线方向点的价格</summary>
    public double EndPrice { get; set; }

    /// <inheritdoc />
    protected override int[] ReadAnchorIndices() => [StartIndex, EndIndex];

    /// <inheritdoc />
    protected override void WriteAnchorIndices(int[] indices)
    {
        StartIndex = indices[0];
        // The array is read in the order ReadAnchorIndices produces it: start first, then end.
        EndIndex = indices[1];
    }
    
    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        
        double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
        double y1 = viewport.PriceToY(StartPrice, chartHeight);
        double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
        double y2 = viewport.PriceToY(EndPrice, chartHeight);
        
        var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
        
        double deltaX = x2 - x1;
        double deltaY = y2 - y1;
        
        // A ray with almost no horizontal extent (0.001 px or less) is drawn as vertical, which
        // avoids a huge or infinite slope.
        if (Math.Abs(deltaX) > 0.001)
        {
            double slope = deltaY / deltaX;
            // The ray runs toward whichever edge lies on the side of the second point, and its y
            // is extrapolated along the slope, so it may fall outside the chart height. Example:
            // start (100,200), end (150,150) and width 400 give slope -1, endX 400 and endY -100.
            double endX = deltaX > 0 ? chartWidth : 0;
            double endY = y1 + slope * (endX - x1);
            context.DrawLine(pen, new Avalonia.Point(x1, y1), new Avalonia.Point(endX, endY));
        }
        else
        {
            // Screen Y grows downward, so a second point below the start sends the ray to the
            // bottom edge. Equal Y (deltaY 0) sends it to the top.
            double endY = deltaY > 0 ? chartHeight : 0;
            context.DrawLine(pen, new Avalonia.Point(x1, y1), new Avalonia.Point(x1, endY));
        }
        
        if (IsSelected)
        {
            // Handles mark both stored anchors, not the point where the ray reaches the edge.
            DrawSelectionHandles(context, x1, y1, x2, y2);
        }
    }
    
    private void DrawSelectionHandles(DrawingContext context, double x1, double y1, double x2, double y2)
    {
        var brush = new SolidColorBrush(Avalonia.Media.Colors.Red);
        double size = 4;
        context.DrawRectangle(brush, null, new Avalonia.Rect(x1 - size, y1 - size, size * 2, size * 2));
        context.DrawRectangle(brush, null, new Avalonia.Rect(x2 - size, y2 - size, size * 2, size * 2));
    }
    
    public override bool HitTest(Avalonia.Point point, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
        double y1 = viewport.PriceToY(StartPrice, chartHeight);
        double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
        double y2 = viewport.PriceToY(EndPrice, chartHeight);
        
        double distance = DistanceFromPointToLine(point.X, point.Y, x1, y1, x2, y2);
        // A point within 5 px of the half-line counts as a hit.
        return distance < 5;
    }
    
    /// <summary>
    /// Returns the distance from the point to the ray that begins at (x1,y1) and passes through
    /// (x2,y2). The projection is clamped only from below, so the ray reaches past the second point
    /// but not behind the first.
    /// </summary>
    private static double DistanceFromPointToLine(double px, double py, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        double lineLength = Math.Sqrt(dx * dx + dy * dy);
        // Coincident anchors give no direction, so the distance to the start point is returned;
        // this also avoids dividing by zero.
        if (lineLength == 0)
            return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));
        
        // t is the projection of the point onto the direction, in units of the anchor-to-anchor
        // length. A negative t means the point lies behind the start, so it is clamped to the
        // start point. Example: start (0,0), end (10,0) and point (-5,3) give t=-0.5, clamped to
        // 0, and a distance of sqrt(34), about 5.83.
        double t = Math.Max(0, ((px - x1) * dx + (py - y1) * dy) / (lineLength * lineLength));
        double closestX = x1 + t * dx;
        double closestY = y1 + t * dy;
        
        return Math.Sqrt((px - closestX) * (px - closestX) + (py - closestY) * (py - closestY));
    }
}
