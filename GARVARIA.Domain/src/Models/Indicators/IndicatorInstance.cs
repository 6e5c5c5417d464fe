namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// An indicator placed on a chart: its settings and the values last calculated for it.
/// </summary>
public class IndicatorInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Type { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
    public Dictionary<string, object> InputValues { get; set; } = new();
    public Dictionary<string, object> StyleValues { get; set; } = new();

    /// <summary>
    /// Main series as returned by the calculator.
    /// </summary>
    public List<(DateTime Time, double? Value)> Values { get; set; } = new();

    /// <summary>
    /// Every named output series, keyed by the output name.
    /// </summary>
    public Dictionary<string, List<(DateTime Time, double? Value)>> Series { get; set; } = new();

    public IndicatorCalculationState? CalculationState { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;
}
