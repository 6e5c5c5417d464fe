using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Candles;

/// <summary>
/// Body of POST /api/Candles/ChartHistory: bars of Period minutes between From and To.
/// </summary>
public class GetChartHistoryRequest
{
    public SymbolId SymbolId { get; set; }
    public int Period { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
}

/// <summary>
/// Body of POST /api/Candles/Last: the newest NumbersOfCandles bars of Period minutes.
/// </summary>
public class GetLastCandlesRequest
{
    public SymbolId SymbolId { get; set; }
    public int Period { get; set; }
    public int NumbersOfCandles { get; set; }
}
