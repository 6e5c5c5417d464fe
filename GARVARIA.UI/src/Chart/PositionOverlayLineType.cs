/*
 * Names the three price lines drawn for a position: entry, stop-loss and take-profit.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;

namespace GARVARIA.UI.Chart;

public enum PositionOverlayLineType
{
    EntryPrice,
    StopLoss,
    TakeProfit
}
