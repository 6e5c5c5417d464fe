using GARVARIA.Domain.Models;

namespace GARVARIA.Domain.Models.Indicators;

/// <summary>
/// Computes one indicator type from candles.
/// </summary>
public interface IIndicatorCalculator
{
    string IndicatorType { get; }

    List<(DateTime Time, double? Value)> Calculate(List<OHLCData> ohlcData, IndicatorInstance instance);
}

/// <summary>
/// A calculator that can continue from the state of its previous run.
/// </summary>
public interface IIndicatorCalculatorEnhanced : IIndicatorCalculator
{
    List<(DateTime Time, double? Value)> CalculateIncremental(List<OHLCData> ohlcData, IndicatorInstance instance,
        IndicatorCalculationState? previousState, out IndicatorCalculationState newState);

    bool CanCalculateIncrementally(List<OHLCData> ohlcData, IndicatorCalculationState? previousState);
}
