using ScottPlot;

namespace GARVARIA.Domain.Models;

public static class OHLCDataExtensions
{
    /// <summary>
    /// Convert OHLCData to ScottPlot OHLC format
    /// </summary>
    /// <param name="data">OHLC data</param>
    /// <returns>ScottPlot OHLC object</returns>
    public static OHLC ToScottPlotOHLC(this OHLCData data)
    {
        // The candle width is always one minute, whatever period the source data covers.
        return new OHLC(data.Open, data.High, data.Low, data.Close, data.Time, TimeSpan.FromMinutes(1) // Default to 1-minute candles
        );
    }

    /// <summary>
    /// Convert OHLCData to ScottPlot OHLC format with the time taken from an index
    /// </summary>
    /// <param name="data">OHLC data</param>
    /// <param name="index">Index for time calculation</param>
    /// <returns>ScottPlot OHLC object</returns>

    public static OHLC ToScottPlotOHLC(this OHLCData data, int index)
    {
        // Each index step adds one day from 1 Jan 1900, so index 3 gives 4 Jan 1900. The candle
        // width stays one minute.
        var time = new DateTime(1900, 1, 1).AddDays(index); // Alternative approach to treat x as index
        return new OHLC(data.Open, data.High, data.Low, data.Close, time, TimeSpan.FromMinutes(1));
    }
}
