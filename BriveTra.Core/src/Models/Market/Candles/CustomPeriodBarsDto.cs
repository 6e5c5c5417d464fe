namespace BriveTra.Core.Models.Market.Candles;

/// <summary>
/// One bar of the v2 custom-period bars search.
/// </summary>
public class CustomPeriodBarsDto
{
    public ulong SymbolId { get; set; }
    public string? Symbol { get; set; }
    public DateTime DateTime { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
}

/// <summary>
/// A page of the v2 custom-period bars search.
/// </summary>
public class CustomPeriodBarsDtoPagedResponse
{
    public IReadOnlyList<CustomPeriodBarsDto>? Data { get; set; }
    public int TotalRecords { get; set; }
}
