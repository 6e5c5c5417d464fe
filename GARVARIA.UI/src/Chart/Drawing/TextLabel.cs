using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

/// <summary>
/// A text anchored at a bar and a price (the Add Text / Add Label tools). Dragging its body moves
/// it; dragging the small square at its lower right corner changes the font size.
/// </summary>
public class TextLabel : DrawingObject
{
    private const double HandleSize = 6;

    public TextLabel(int barIndex, double price, string text)
    {
        ObjectType = "TextLabel";
        Description = "Text";
        BarIndex = barIndex;
        Price = price;
        Text = text;
    }

    public int BarIndex { get; set; }
    public double Price { get; set; }
    public string Text { get; set; }
    public double FontSize { get; set; } = 12;

    protected override int[] ReadAnchorIndices() => new[] { BarIndex };
    protected override void WriteAnchorIndices(int[] indices) => BarIndex = indices[0];

    private FormattedText Format() => new(Text ?? string.Empty, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        Typeface.Default, FontSize, new SolidColorBrush(LineColor));

    private Rect TextRect(ChartViewport viewport, double chartWidth, double chartHeight)
    {
        var ft = Format();
        double x = viewport.IndexToX(BarIndex, chartWidth), y = viewport.PriceToY(Price, chartHeight);
        return new Rect(x, y - ft.Height / 2, ft.Width, ft.Height);
    }

    public override void Draw(DrawingContext context, ChartViewport viewport, double chartWidth, double chartHeight)
    {
        if (!IsVisible) return;
        var rect = TextRect(viewport, chartWidth, chartHeight);
        context.DrawText(Format(), rect.TopLeft);
        if (IsSelected)
        {
            context.DrawRectangle(null, new Pen(new SolidColorBrush(LineColor), 1, new DashStyle(new[] { 2.0, 2.0 }, 0)), rect.Inflate(2));
            context.DrawRectangle(new SolidColorBrush(Colors.Red), null, HandleRect(rect));
        }
    }

    private static Rect HandleRect(Rect textRect) =>
        new(textRect.Right - HandleSize / 2 + 2, textRect.Bottom - HandleSize / 2 + 2, HandleSize, HandleSize);

    public bool HitTestResizeHandle(Point point, ChartViewport viewport, double chartWidth, double chartHeight) =>
        HandleRect(TextRect(viewport, chartWidth, chartHeight)).Inflate(2).Contains(point);

    public override bool HitTest(Point point, ChartViewport viewport, double chartWidth, double chartHeight) =>
        TextRect(viewport, chartWidth, chartHeight).Inflate(HitTolerance / 2).Contains(point);
}
