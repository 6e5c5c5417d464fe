/*
 * Holds the chart colors as static fields so that plot setup, the candles and the bid/ask lines
 * read them from one place. ApplyToPlot sets the plot's backgrounds, grid, axis frame and the
 * labels on all four axes. The two Get methods return Avalonia colors for the price-label Borders,
 * which are Avalonia controls rather than ScottPlot objects.
 */
using ScottPlot;
using Color = ScottPlot.Color;
using Colors = ScottPlot.Colors;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Centralized color scheme for chart rendering.
/// </summary>
public static class ChartColorScheme
{
    // Base
    public static readonly Color Background = ScottPlot.Colors.Black;
    public static readonly Color Foreground = ScottPlot.Colors.White;

    // Grid
    public static readonly Color GridMajor = Color.FromHex("#778899");
    /// <summary>
    /// The major and minor grid lines use the same color, so only their line width could set them
    /// apart.
    /// </summary>
    public static readonly Color GridMinor = Color.FromHex("#778899");

    // Candle
    public static readonly Color CandleBullBody = ScottPlot.Colors.Black;
    /// <summary>
    /// Bull and bear candles are told apart by body fill and wick color, not by one shared color.
    /// </summary>
    public static readonly Color CandleBullWick = Color.FromHex("#00FF00");
    public static readonly Color CandleBearBody = ScottPlot.Colors.White;
    public static readonly Color CandleBearWick = Color.FromHex("#FF0000");

    // Elements
    public static readonly Color BarUp = Color.FromHex("#00FF00");
    public static readonly Color BarDown = Color.FromHex("#00FF00");
    public static readonly Color LineChart = Color.FromHex("#00FF00");

    // Volume bars
    public static readonly Color VolumeUp = Color.FromHex("#00C000");
    public static readonly Color VolumeDown = Color.FromHex("#00C000");

    // Bid/Ask lines and labels
    public static readonly Color BidLine = Color.FromHex("#778899");
    /// <summary>
    /// The label colors in GetBidLabelColor and GetAskLabelColor repeat these values as RGB bytes,
    /// so a change here must be made there too.
    /// </summary>
    public static readonly Color AskLine = Color.FromHex("#FF0000");

    // Stop Loss / Take Profit lines
    public static readonly Color StopLoss = Color.FromHex("#FF0000");
    public static readonly Color TakeProfit = Color.FromHex("#FF0000");

    // Axis
    public static readonly Color AxisFrame = Color.FromHex("#778899");
    public static readonly Color AxisLabel = Colors.White;
    public static readonly Color AxisTick = Color.FromHex("#778899");

    /// <summary>
    /// Apply the full color scheme to a ScottPlot plot.
    /// </summary>
    public static void ApplyToPlot(ScottPlot.Plot plot)
    {
        // The figure and the data area get the same background, so no band shows around the
        // plotted region.
        plot.FigureBackground.Color = Background;
        plot.DataBackground.Color = Background;
        plot.Grid.MajorLineColor = GridMajor;
        plot.Grid.MinorLineColor = GridMinor;
        plot.Grid.MajorLineWidth = 1f;

        // This sets the frame and tick color for the axes. The label and tick-text colors below
        // are set after it, so they end up AxisLabel.
        plot.Axes.Color(AxisFrame);

        plot.Axes.Bottom.Label.ForeColor = AxisLabel;
        plot.Axes.Left.Label.ForeColor = AxisLabel;
        plot.Axes.Right.Label.ForeColor = AxisLabel;
        plot.Axes.Top.Label.ForeColor = AxisLabel;

        // All four axes are set, including those with no ticks shown, so turning one on later
        // keeps its text readable.
        plot.Axes.Bottom.TickLabelStyle.ForeColor = AxisLabel;
        plot.Axes.Left.TickLabelStyle.ForeColor = AxisLabel;
        plot.Axes.Right.TickLabelStyle.ForeColor = AxisLabel;
        plot.Axes.Top.TickLabelStyle.ForeColor = AxisLabel;
    }

    /// <summary>
    /// Get bid label background color (gray).
    /// </summary>
    public static Avalonia.Media.Color GetBidLabelColor()
    {
        // This returns the same RGB values as BidLine, so the label matches its line.
        return Avalonia.Media.Color.FromRgb(119, 136, 153);
    }

    /// <summary>
    /// Get ask label background color (red).
    /// </summary>
    public static Avalonia.Media.Color GetAskLabelColor()
    {
        // This returns the same RGB values as AskLine, so the label matches its line.
        return Avalonia.Media.Color.FromRgb(255, 0, 0);
    }
}
