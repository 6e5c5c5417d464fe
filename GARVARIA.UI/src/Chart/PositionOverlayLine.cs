using Avalonia;

namespace GARVARIA.UI.Chart;

/// <summary>
/// One horizontal trading line on the chart: a position's or pending order's entry price, or its
/// stop loss / take profit.
/// </summary>
public sealed class PositionOverlayLine
{
    public ulong Ticket { get; init; }
    public double Price { get; set; }
    public PositionOverlayLineType LineType { get; init; }
    public bool IsBuy { get; init; }
    public bool IsPendingOrder { get; init; }
    public bool IsDraggable { get; init; }
    public string ColorHex { get; init; } = "#2F81F7";
    public string? Label { get; init; }
}

/// <summary>
/// A position line was dropped at a new price. When IsCreatingNewLine is set the entry line of a
/// market position was dragged, and a new CreatedLineType line (SL or TP) is asked for at NewPrice.
/// </summary>
public sealed class PositionLineDragCompletedEventArgs : System.EventArgs
{
    public ulong Ticket { get; init; }
    public PositionOverlayLineType LineType { get; init; }
    public double OriginalPrice { get; init; }
    public double NewPrice { get; init; }
    public bool IsBuy { get; init; }
    public bool IsCreatingNewLine { get; init; }
    public PositionOverlayLineType? CreatedLineType { get; init; }
    public bool IsPendingOrder { get; init; }
}

public sealed class PositionLineRightClickedEventArgs : System.EventArgs
{
    public ulong Ticket { get; init; }
    public PositionOverlayLineType LineType { get; init; }
    public double Price { get; init; }
    public bool IsBuy { get; init; }
    public bool IsPendingOrder { get; init; }
    public Point ScreenPosition { get; init; }
}

public sealed class PositionLineDoubleClickedEventArgs : System.EventArgs
{
    public ulong Ticket { get; init; }
    public PositionOverlayLineType LineType { get; init; }
    public double Price { get; init; }
    public bool IsBuy { get; init; }
    public bool IsPendingOrder { get; init; }
}

public sealed class DrawingRightClickedEventArgs : System.EventArgs
{
    public Drawing.DrawingObject Drawing { get; init; } = null!;
    public Point ScreenPosition { get; init; }
}

/// <summary>A point in chart data space: X is the (fractional) candle index, Y the price.</summary>
public readonly record struct ChartCoordinates(double X, double Y);
