namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// What a calculator keeps from one run so the next can continue from the last candle.
/// </summary>
public class IndicatorCalculationState
{
    public int CandleCount { get; set; }
    public DateTime LastCandleTime { get; set; }
    public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
    public Dictionary<string, List<(DateTime Time, double? Value)>> CachedResults { get; set; } = new();
    public Dictionary<string, object?> StateData { get; set; } = new();
}
