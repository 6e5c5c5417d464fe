using ScottPlot;
using ScottPlot.Plottables;
using Color = ScottPlot.Color;

namespace GARVARIA.UI.Views.ToolWindow.Chart.Models;

/// <summary>
/// Represents a position line in the chart
/// </summary>
public class PositionLine
{
    /// <summary>
    /// Position or Order ticket
    /// </summary>
    public ulong Ticket { get; set; }

    /// <summary>
    /// Symbol of the position
    /// </summary>
    public string Symbol { get; set; } = "";

    /// <summary>
    /// Type of line (Entry, StopLoss, TakeProfit)
    /// </summary>
    public PositionLineType LineType { get; set; }

    /// <summary>
    /// Price level
    /// </summary>
    public double Price { get; set; }

    /// <summary>
    /// Line color
    /// </summary>
    public Color Color { get; set; }

    /// <summary>
    /// Whether this position line is draggable
    /// </summary>
    public bool IsDraggable { get; set; }

    /// <summary>
    /// The plotted line object
    /// </summary>
    public HorizontalLine? PlottedLine { get; set; }

    /// <summary>
    /// Whether this position is a BUY or SELL
    /// </summary>
    public bool IsBuyPosition { get; set; }

    /// <summary>
    /// Whether SL line has been added
    /// </summary>
    public bool HasStopLoss { get; set; }

    /// <summary>
    /// Whether TP line has been added
    /// </summary>
    public bool HasTakeProfit { get; set; }
}
