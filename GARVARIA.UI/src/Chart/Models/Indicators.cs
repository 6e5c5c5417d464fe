namespace GARVARIA.UI.Chart.Models;

/// <summary>
/// Moving average calculation types.
/// </summary>
public enum MovingAverageType
{
    /// <summary>
    /// Values are fixed numbers, so adding a type must not renumber existing ones.
    /// </summary>
    Simple = 0,
    Exponential = 1,
    TimeSeries = 2,
    Triangular = 3,
    Variable = 4,
    VIDYA = 5,
    Weighted = 6,
    WilderSmoothing = 7
}

/// <summary>
/// Technical indicator types.
/// </summary>
public enum IndicatorType
{
    // Overlay indicators (drawn on price chart)
    SimpleMovingAverage = 1,
    /// <summary>
    /// Groups are spaced by tens so new indicators fit inside a group without renumbering.
    /// </summary>
    ExponentialMovingAverage = 2,
    WeightedMovingAverage = 3,
    BollingerBands = 4,
    ParabolicSAR = 5,
    Ichimoku = 6,
    
    // Oscillators (separate pane below chart)
    RSI = 10,
    Stochastic = 11,
    MACD = 12,
    CCI = 13,
    Williams_R = 14,
    MomentumOscillator = 15,
    RateOfChange = 16,
    
    // Volume indicators
    OnBalanceVolume = 20,
    AccumulationDistribution = 21,
    ChaikinMoneyFlow = 22,
    VolumeOscillator = 23,
    
    // Volatility indicators
    ATR = 30,
    StandardDeviation = 31,
    HistoricalVolatility = 32,
    
    // Custom/unknown
    Custom = 99
}

/// <summary>
/// Price series display style.
/// </summary>
public enum PriceStyle
{
    /// <summary>
    /// Standard is zero, so an uninitialized style renders as plain price bars.
    /// </summary>
    Standard = 0,
    PointAndFigure = 1,
    EquiVolume = 2,
    EquiVolumeShadow = 3,
    CandleVolume = 4,
    ThreeLineBreak = 5,
    Renko = 6,
    Kagi = 7,
    HeikinAshi = 8
}
