/*
 * Defines how a price series is displayed and which line-study tools exist, each member with an
 * explicit number.
 */
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Models;

/// <summary>Series display type</summary>
public enum SeriesType
{
    Line = 0,
    Bar = 1,
    Candle = 2,
    Stock = 3,
    StockHLC = 4,
    Indicator = 5,
    Area = 6,
    Histogram = 7
}

/// <summary>Line study / analysis tool types</summary>
public enum LineStudyType
{
    /// <summary>
    /// LineStudyType is a separate enum from ChartDrawingMode, with different members and
    /// numbering.
    /// </summary>
    None = 0,
    HorizontalLine = 1,
    VerticalLine = 2,
    TrendLine = 3,
    Ray = 4,
    ExtendedLine = 5,
    Rectangle = 6,
    Ellipse = 7,
    Triangle = 8,
    FibonacciRetracements = 9,
    FibonacciArcs = 10,
    FibonacciFan = 11,
    FibonacciTimeZones = 12,
    FibonacciProjection = 13,
    GannFan = 14,
    SpeedLines = 15,
    QuadrantLines = 16,
    TironeLevels = 17,
    RaffRegression = 18,
    ErrorChannel = 19,
    Freehand = 20
}
