namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Allowed volume of a symbol: minimum, maximum and step. Empty stands for an unknown symbol.
/// </summary>
public sealed class SymbolVolumeRange
{
    public static readonly SymbolVolumeRange Empty = new(0, 0, 0);

    public double Min { get; }
    public double Max { get; }
    public double Step { get; }

    public SymbolVolumeRange(double min, double max, double step)
    {
        Min = min;
        Max = max;
        Step = step;
    }
}
