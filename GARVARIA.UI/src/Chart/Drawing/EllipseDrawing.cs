/*
 * Draws an ellipse inside the box spanned by two anchors, each a candle index plus a price. Draw
 * and HitTest both map the anchors to pixels through the viewport's IndexToX and PriceToY, then
 * derive the centre and radii the same way, so the clickable outline matches the drawn one. The
 * anchor read/write pair exposes only the two candle indices; the prices stay as stored.
 */
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// 椭圆绘图工具 - 用矩形包围盒内的椭圆标记价格区间
/// </summary>
public class EllipseDrawing : DrawingObject
{
    public EllipseDrawing(int startIndex, double startPrice, int endIndex, double endPrice)
    {
        ObjectType = "Ellipse";
        Description = "Ellipse";
        StartIndex = startIndex;
        StartPrice = startPrice;
        EndIndex = endIndex;
        EndPrice = endPrice;
    }
    
    /// <summary>椭圆的起始K线索引（边界框左边）</summary>
    public int StartIndex { get; set; }
    /// <summary>椭圆边界框起点价格</summary>
    public double StartPrice { get; set; }
    /// <summary>椭圆的结束K线索引（边界框右边）</summary>
    public int EndIndex { get; set; }
    /// <summary>椭圆边界框终点价格</summary>
    public double EndPrice { get; set; }
    
    /// <summary>椭圆的背景填充颜色</summary>
    public Color FillColor { get; set; } = Color.FromArgb(30, 100, 100, 255);
    
    /// <inheritdoc />
    protected override int[] ReadAnchorIndices() => [StartIndex, EndIndex];

    /// <inheritdoc />
    protected override void WriteAnchorIndices(int[] indices)
    {
        // The array is read in the order ReadAnchorIndices produces it: start first, then end.
        StartIndex = indices[0];
        EndIndex = indices[1];
    }
    
    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        
        double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
        double y1 = viewport.PriceToY(StartPrice, chartHeight);
        double x2 = viewport.IndexToX(EndIndex, chartWidth, 0);
        double y2 = viewport.PriceToY(EndPrice, chartHeight);
        
        // The corners may come in any order; taking Abs of the spans keeps the radii non-negative.
        // Example: x1=100, x2=40 gives centerX 70 and radiusX 30.
        double centerX = (x1 + x2) / 2;
        double centerY = (y1 + y2) / 2;
        double radiusX = Math.Abs(x2 - x1) / 2;
        double radiusY = Math.Abs(y2 - y1) / 2;
        
        var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
        var brush = new SolidColorBrush(FillColor);
        // The rect is rebuilt from the centre and radii, so it is the normalised box whatever
        // corner order the anchors have.
        var ellipseGeometry = new EllipseGeometry(new Avalonia.Rect(centerX - radiusX, centerY - radiusY, radiusX * 2, radiusY * 2));
        context.DrawGeometry(brush, pen, ellipseGeometry);
        
        if (IsSelected)
        {
            // The handles sit on the two anchor corners of the box, not on the ellipse outline.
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
        
        double centerX = (x1 + x2) / 2;
        double centerY = (y1 + y2) / 2;
        double radiusX = Math.Abs(x2 - x1) / 2;
        double radiusY = Math.Abs(y2 - y1) / 2;
        
        // If both anchors share an index or a price, one radius is zero and the division below
        // would fail, so such a flat ellipse is never hit.
        if (radiusX > 0 && radiusY > 0)
        {
            double dx = (point.X - centerX) / radiusX;
            double dy = (point.Y - centerY) / radiusY;
            double distance = dx * dx + dy * dy;
            // The normalised value is exactly 1 on the outline, and anything from 0.8 to 1.2
            // counts as a hit, so a click at the centre (0) misses. Example: radii 50 and 20, with
            // a point 50 px right of the centre, give dx=1, dy=0 and distance 1, which is a hit.
            // The band is relative, so in pixels it is thinner on small ellipses.
            return Math.Abs(distance - 1) < 0.2;
        }
        
        return false;
    }
}
