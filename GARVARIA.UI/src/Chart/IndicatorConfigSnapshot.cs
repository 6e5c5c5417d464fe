namespace GARVARIA.UI.Chart;

/// <summary>
/// One indicator on a chart as saved and restored: its name (e.g. "SMA", "MACD" or a generic
/// registered indicator's name), its parameters as StockChart records them, and its visuals.
/// </summary>
public sealed record IndicatorConfigSnapshot(string Name, double Period, double Param = 0, double Param2 = 0, double Param3 = 0)
{
    public string? DisplayName { get; init; }
    public string? MainColorHex { get; init; }
    public string? SignalColorHex { get; init; }
    public double LineThickness { get; init; } = 1.5;
    public bool IsMainDashed { get; init; }
    public bool IsSignalDashed { get; init; }
    public double? Level1 { get; init; }
    public double? Level2 { get; init; }
    public bool ScaleManual { get; init; }
    public double? ScaleMin { get; init; }
    public double? ScaleMax { get; init; }
}
