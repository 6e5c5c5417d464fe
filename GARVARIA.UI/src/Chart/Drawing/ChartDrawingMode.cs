/*
 * Lists the chart drawing tools a user can pick, with None as the default value 0 when no tool is
 * active.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using GARVARIA.UI.Chart.Models;

namespace GARVARIA.UI.Chart.Drawing;

    public enum ChartDrawingMode
    {
        /// <summary>
        /// Members take implicit numbers by position, so inserting or reordering one changes the
        /// number of every later member.
        /// </summary>
        None,
        FibonacciRetracement,
        FibonacciProjection,
        FibonacciChannel,
        FibonacciFan,
        HorizontalLine,
        VerticalLine,
        TrendLine,
        ArrowedLine,
        Ray,
        Rectangle,
        Ellipse,
        FreeHand,
        AddText,
        AddLabel,
        ChartMarker,
        CycleLine,
        AndrewsPitchfork,
        Triangle,
        ElliottCorrectiveWave,
        ElliottMotive,
        FibonacciArcs,
        FibonacciTimeZone,
        GannFan,
        GannGrid,
        GannLine,
        StandardDeviationChannel,
        LinearRegressionChannel,
        TrendlineByAngle
    }
