/*
 * Draws a fan of nine rays from one anchor (candle index, price), one ray for each entry in
 * GannAngles. Each ray rises or falls by its ratio times its horizontal pixel distance. A ray runs
 * to the right edge of the chart unless it would leave through the top or bottom first; in that
 * case it is cut at that edge, and it ends with its label. Hit testing looks only at a small
 * square around the anchor, not at the rays.
 */
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// 江恩扇形线 - 从一个点放射出多条角度线
/// </summary>
public class GannFan : DrawingObject
{
    /// <summary>
    /// 江恩角度定义
    /// </summary>
    public static readonly (double Ratio, string Label)[] GannAngles = new[]
    {
        (8.0, "8x1"),
        (4.0, "4x1"),
        (3.0, "3x1"),
        (2.0, "2x1"),
        (1.0, "1x1"),
        (0.5, "1x2"),
        (0.333, "1x3"),
        (0.25, "1x4"),
        (0.125, "1x8"),
    };
    
    public GannFan(int startIndex, double startPrice, bool isUpFan = true)
    {
        ObjectType = "GannFan";
        Description = "Gann Fan";
        StartIndex = startIndex;
        StartPrice = startPrice;
        IsUpFan = isUpFan;
    }
    
    /// <summary>扇形起点的K线索引</summary>
    public int StartIndex { get; set; }
    /// <summary>扇形起点的价格</summary>
    public double StartPrice { get; set; }
    /// <summary>是否为向上扫描的扇形，false 为向下扫描</summary>
    public bool IsUpFan { get; set; } = true;
    
    /// <inheritdoc />
    protected override int[] ReadAnchorIndices() => [StartIndex];

    /// <inheritdoc />
    protected override void WriteAnchorIndices(int[] indices)
    {
        // The start index is the only anchor; the start price and the fan direction are not
        // touched.
        StartIndex = indices[0];
    }
    
    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        
        double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
        double y1 = viewport.PriceToY(StartPrice, chartHeight);
        
        var pen = new Pen(new SolidColorBrush(LineColor), LineWeight);
        var textBrush = new SolidColorBrush(LineColor);
        var typeface = new Avalonia.Media.Typeface("Segoe UI");
        
        foreach (var (ratio, label) in GannAngles)
        {
            // Every ray first aims at the right edge. deltaY is in pixels, so the ratio is a pixel
            // slope and does not depend on the price scale. Screen Y grows downward, so an up fan
            // negates deltaY.
            double endX = chartWidth;
            double deltaX = endX - x1;
            double deltaY = deltaX * ratio * (IsUpFan ? -1 : 1);
            double endY = y1 + deltaY;
            
            // A ray that would cross the top is cut where it reaches y=0: the height left above
            // the anchor, divided by the ratio, gives the extra x. Example: x1=100, y1=60 and
            // ratio 2 give endX 130.
            if (endY < 0)
            {
                endY = 0;
                endX = x1 + Math.Abs(y1) / ratio;
            }
            else if (endY > chartHeight)
            {
                // The bottom edge uses the same rule with the height left below the anchor.
                // Example: chartHeight 300, y1 200 and ratio 4 give endX x1+25.
                endY = chartHeight;
                endX = x1 + Math.Abs(chartHeight - y1) / ratio;
            }
            
            context.DrawLine(pen, new Avalonia.Point(x1, y1), new Avalonia.Point(endX, endY));
            
            var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 9, textBrush);
            // The label is right-aligned 5 px left of the ray's end, with its top at the end's Y.
            context.DrawText(text, new Avalonia.Point(endX - text.Width - 5, endY));
        }
        
        // One handle is drawn, at the fan's origin, because that is the only anchor.
        if (IsSelected)
        {
            var brush = new SolidColorBrush(Avalonia.Media.Colors.Red);
            context.DrawRectangle(brush, null, new Avalonia.Rect(x1 - 4, y1 - 4, 8, 8));
        }
    }
    
    public override bool HitTest(Avalonia.Point point, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        double x1 = viewport.IndexToX(StartIndex, chartWidth, 0);
        double y1 = viewport.PriceToY(StartPrice, chartHeight);
        
        // A hit needs the point within 10 px of the anchor on both axes, so a click on a ray away
        // from its origin does not select the fan.
        double distance = Math.Abs(point.X - x1);
        return distance < 10 && Math.Abs(point.Y - y1) < 10;
    }
}
