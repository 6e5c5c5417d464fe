using System;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Enum representing available chart toolbar actions
/// </summary>
public enum ChartToolbarAction
{
    /// <summary>
    /// Values are numbered by position. Add new actions at the end of their group, or the end of
    /// the enum, if any value is stored or cast.
    /// </summary>
    NewPosition,        // עסקה חדשה
    NewOrder,          // פקודה חדשה
    ZoomIn,
    ZoomOut,
    ZoomReset,         // איפוס הגדלה
    Mouse,             // סמן, 
    /// <summary>
    /// Plus and Mouse are toolbar modes, not drawing tools; DrawingMode has no member for them.
    /// </summary>
    Plus,              // כלים, 
    RemoveReadings,    // ניקוי
    HorizontalLine,    // קו אופקי
    VerticalLine,      // קו אנכי
    TrendLine,
    ArrowedLine,       // קו חץ
    Ray,
    /// <summary>
    /// Each drawing action from HorizontalLine onward has a DrawingMode member of the same name.
    /// Edit mode is the exception: EditMode here maps to DrawingMode.Edit.
    /// </summary>
    FibonacciRetracement, // תיקון, 
    FibonacciProjection, // הקרנת פיבונאצ'י (3-click projection with target)
    FibonacciChannel, // ערוץ פיבונאצ'י
    FibonacciFan,
    FreeHand,          // יד חופשי
    AddText,
    AddLabel,          // תיבת טקסט, 
    CycleLine,         // קו מחזור
    AndrewsPitchfork,  // מזלג אנדרוס
    Ellipse,           // אליפסה
    Triangle,          // משולש
    Rectangle,         // ריבוע
    ElliottCorrectiveWave, // גלי אליוט תיקוניים
    ElliottMotive,
    FibonacciArcs,     // קשתות פיבונאצ'י
    FibonacciTimeZone, // זון זמן פיבונאצ'י
    GannFan,
    GannGrid,
    GannLine,
    StandardDeviationChannel, // ערוץ סטיית תקן
    LinearRegressionChannel,  // ערוץ רגרסיה לינארית
    TrendlineByAngle,  // קו מגמה לפי זווית
    EditMode,          // מצב עריכה (explicit edit tool)
    /// <summary>
    /// KeepDrawing toggles IChartToolbarBridge.KeepDrawingEnabled and selects no drawing mode.
    /// </summary>
    KeepDrawing,       // השאר ציור פעיל
    ClearDrawings,     // מחק ציורים
    Crosshair,
    ToggleAppearance,
    Login,             // כניסה
    LoadSymbolChart,   // load chart by symbol or type change
    UpdateCandle,      // update candle
    // Indicator actions
    AddVolumes,        // הוסף נפח
    AddMovingAverage,
    AddBollingerBands,
    AddRelativeStrengthIndex, // הוסף אינדקס עוצמה יחסית
    AddCommodityChannelIndex, // הוסף אינדקס ערוץ סחורות
    AddMACD,           // הוסף MACD
    AddAdaptiveMovingAverage, // הוסף ממוצע נע adaptive
    AddADX,            // הוסף ADX
    AddAverageDirectionalMovementIndex, // הוסף DMI
    AddAverageDirectionalMovementIndexWilder, // הוסף DMI ווילדר
    AddParabolicSAR,   // הוסף SAR פרבולי
    AddWilliamsPercentRange, // הוסף טווח וויליאם אחוזים
    AddVariableIndexDynamicAverage,          // הוסף ממוצע דינמי משתנה
    AddTripleExponentialMovingAverage,       // הוסף ממוצע נע אקספוננציאלי משולש
    AddTripleExponentialAverage,             // הוסף ממוצע משולש אקספוננציאלי
    AddDoubleExponentialMovingAverage,       // הוסף ממוצע נע אקספוננציאלי כפול
    AddEnvelopes,                            // הוסף ממוצעים נעים/מעטפות
    AddFractalAdaptiveMovingAverage,
    AddIchimokuKinkoHyo,                     // הוסף איצ'ימוקו קינקו הא
    AddStandardDeviation,                    // הוסף סטיית תקן
    AddAverageTrueRange,                     // הוסף טווח אמיתי כולל
    AddBearsPower,
    AddBullsPower,
    AddChaikinOscillator,                    // הוסף Chaikin Oscillator
    AddDeMarker,
    AddForceIndex,                           // הוסף כח
    AddMomentum,
    AddMovingAverageOfOscillator,
    AddRelativeVigorIndex,                   // הוסף אינדקס אנרגיה יחסית
    AddStochasticOscillator,                 // הוסף אוסצילטור סטוכסטי
    AddAccumulationDistribution,             // הוסף אקיומולציה/דיסטריבושן
    AddMoneyFlowIndex,                       // הוסף אינדקס כח זרימת מזומנים
    AddOnBalanceVolume,
    AddAcceleratorOscillator,
    AddAlligator,
    AddAwesomeOscillator,                    // הוסף אוסילטור מדהים
    AddFractals,
    AddGatorOscillator,
    AddMarketFacilitationIndex,
    AddRainbowMovingAverage,
    AddRainbowOscillator,
    AddTypicalPrice,                         // הוסף מחיר טיפוסי
    AddWeightedClose,
    AddMedianPrice,
    AddPerformanceIndex,                     // הוסף אינדקס ביצוע
    AddVolume,                               // הוסף נפח
    AddVolumeOscillator,                     // הוסף אוסילטור נפח
    AddKlingerVolumeOscillator,
    AddPriceVolumeTrend,
    AddTradeVolumeIndex,
    AddVolumeROC,
    AddPositiveVolumeIndex,                  // הוסף אינדקס נפח חיובי
    AddNegativeVolumeIndex,                  // הוסף אינדקס נפח שלילי
    AddEaseOfMovement,                       // הוסף ease of movement
    AddMassIndex,                            // הוסף Mass Index
    AddDetrendedPriceOscillator,             // הוסף DPO
    AddPriceROC,                             // הוסף מחיר קצב שינוי
    AddAroon,                                // הוסף Aroon
    AddAroonOscillator,                      // הוסף אוסיילטור Aroon
    AddChaikinVolatility,
    AddTrueRange,                            // הוסף טווח אמיתי
    AddWilliamsAccumulationDistribution,
    AddLinearRegressionForecast,
    AddLinearRegressionSlope,                // הוסף שיפוע רגרסיה ליניארית
    AddLinearRegressionIntercept,
    AddLinearRegressionRSquared,             // הוסף R בריבוע רגרסיה ליניארית
    AddPriceOscillator,
    AddChandeMomentumOscillator,             // הוסף אוסיליטור Chande
    AddChaikinMoneyFlow,
    AddVerticalHorizontalFilter,             // הוסף סינון אנכי/אופקי
    AddComparativeRelativeStrength,          // הוסף עוצמה יחסית
    AddSwingIndex,
    AddAccumulativeSwingIndex,
    AddHighMinusLow,
    AddHighLowBands,
    AddFractalChaosBands,
    AddFractalChaosOscillator,
    AddStochasticMomentumIndex,
    AddUltimateOscillator,
    AddVariableMovingAverage,                // ממוצע משתנה
    AddTimeSeriesMovingAverage,              // ממוצע סדרת זמן
    AddTriangularMovingAverage,              // ממוצע נע משולש
    AddWellesWilderSmoothing,
    AddPrimeNumberBands,
    AddPrimeNumberOscillator,
    AddHistoricalVolatility,
    // Additional chart features
    StickyTick,        // Sticky Tick
    StickyCandle,      // Sticky Candle
    ShiftLeft,         // Shift left function
    ChartShift,        // chart shift function
    AutoScroll,        // Auto scroll
    Refresh,           // Refresh
    /// <summary>
    /// Timeframes are not in duration order: the extra periods come after Monthly, so comparing
    /// these values does not compare period lengths.
    /// </summary>
    OneMinute,        // 1 min
    FiveMinutes,      // 5 min
    FifteenMinutes,   // 15 min
    ThirtyMinutes,    // 30 min
    OneHour,          // 1 hour
    FourHours,        // 4 hours
    Daily,            // Day
    Weekly,           // Week
    Monthly,          // Month
    //Additional Timeframes
    TwoMinutes,     // 2 min
    ThreeMinutes,   // 3 min
    FourMinutes,    // 4 min
    SixMinutes,     // 6 min
    TenMinutes,     // 10 min
    TwelveMinutes,  // 12 min
    TwentyMinutes,  // 20 min
    TwoHours,       // 2 hours
    ThreeHours,     // 3 hours
    SixHours,       // 6 hours
    EightHours,     // 8 hours
    TwelveHours,    // 12 hours
    FifteenHours,   // 15 hours
    TwentyHours,   // 20 hours
    // Chart markers
    ChartMarker,      // Chart marker
    DarvasBoxes,      // Darvas Boxes
    /// <summary>
    /// The chart-style actions do not share numbers with ChartDisplayType; map them by name, not by
    /// casting.
    /// </summary>
    BarChart,         // Bar chart
	CandlestickChart, // Candlestick chart
	LineChart,        // Line chart
	AreaChart,        // Area chart
	HeikinAshiChart  // Heikin-Ashi chart
}

/// <summary>
/// Enum representing the chart display style
/// </summary>
public enum ChartDisplayType
{
    /// <summary>
    /// Values are set by hand and are not in declaration order. Bar is 0, so
    /// default(ChartDisplayType) is Bar, not Candlestick.
    /// </summary>
    Candlestick = 1,
    Bar = 0,
    Line = 2,
    Area = 3,
    /// <summary>
    /// HeikinAshi is 8, not 4; casting an int from 4 to 7 gives a value with no named member.
    /// </summary>
    HeikinAshi = 8
}

/// <summary>
/// Enum representing the state of the chart for synchronization
/// </summary>
public enum ChartState
{
    /// <summary>
    /// States are numbered by position; add new ones before Error only if no state is stored or
    /// cast as a number.
    /// </summary>
    DrawingStarted,           // ציור התחיל (ללא אופציות)
    DrawingCompleted,         // ציור הסתיים
    DrawingCancelled,         // ציור בוטל
    ModeChanged,              // שינוי מצב
    ObjectSelected,           // אובייקט נבחר לעריכה
    ObjectDeselected,         // אובייקט בוטל מהבחירה
    SymbolLoaded,             // סמל נטען
    IndicatorsUpdated,        // אינדיקטורים עודכנו
    ZoomLimitChanged,         // שינוי במגבלת הזום
    Error                     // שגיאה
}

/// <summary>
/// Enum representing current drawing mode
/// </summary>
public enum DrawingMode
{
    /// <summary>
    /// None is first and therefore the default, meaning no drawing tool is active.
    /// </summary>
    None,
    TrendLine,              // Trend Line
    HorizontalLine,         // Horizontal Line
    VerticalLine,           // Vertical Line
    ArrowedLine,            // Arrowed Line
    Ray,                    // Ray
    FibonacciRetracement,   // Fibonacci Retracement
    FibonacciProjection,   // Fibonacci Projection (3-click with target)
    FibonacciChannel,       // Fibonacci Channel
    FibonacciFan,           // Fibonacci Fan
    FreeHand,               // Free Hand (brush)
    AddText,                // Add Text
    AddLabel,               // Add Label
    ChartMarker,            // Chart Marker
    /// <summary>
    /// Edit sits among the drawing tools but only selects an existing object to change; it creates
    /// nothing.
    /// </summary>
    Edit,                   // Edit selected object
    CycleLine,              // Cycle Line
    AndrewsPitchfork,       // Andrews Pitchfork
    Ellipse,                // Ellipse
    Triangle,               // Triangle
    Rectangle,              // Rectangle
    ElliottCorrectiveWave,  // Elliott Corrective Wave
    ElliottMotive,          // Elliott Motive
    FibonacciArcs,          // Fibonacci Arcs
    FibonacciTimeZone,      // Fibonacci Time Zone
    GannFan,                // Gann Fan
    GannGrid,               // Gann Grid
    GannLine,               // Gann Line
    StandardDeviationChannel, // Standard Deviation Channel
    LinearRegressionChannel,  // Linear Regression Channel
    TrendlineByAngle        // Trendline By Angle
}

/// <summary>
/// Interface for chart control to handle toolbar actions and state changes
/// </summary>
public interface IChartToolbarBridge
{
    /// <summary>
    /// Event fired when a toolbar action is triggered
    /// </summary>
    event EventHandler<ChartToolbarEventArgs>? OnToolbarAction;

    /// <summary>
    /// Event fired when the chart state changes
    /// </summary>
    event EventHandler<ChartStateEventArgs>? OnChartStateChanged;

    /// <summary>
    /// Current drawing mode
    /// </summary>
    DrawingMode CurrentDrawingMode { get; }

    /// <summary>
    /// Whether continuous drawing is enabled
    /// </summary>
    bool KeepDrawingEnabled { get; }

    /// <summary>
    /// Send a toolbar action with optional payload
    /// </summary>
    void SendToolbarAction(ChartToolbarAction action, object? payload = null);

    /// <summary>
    /// Notify chart of state change
    /// </summary>
    void NotifyChartState(ChartState state, object? data = null);

    /// <summary>
    /// Set the current drawing mode
    /// </summary>
    void SetDrawingMode(DrawingMode mode);

    /// <summary>
    /// Register the active chart control to receive toolbar actions.
    /// Only one chart can be active at a time.
    /// </summary>
    /// <param name="chartView">The chart UserControl to register as active</param>
    void RegisterActiveChart(object chartView);

    /// <summary>
    /// Check if a specific chart is the currently active one.
    /// </summary>
    /// <param name="chartView">The chart UserControl to check</param>
    /// <returns>True if the chart is the active one</returns>
    bool IsActiveChart(object chartView);

    /// <summary>
    /// Gets the current number of active chart subscribers.
    /// </summary>
    /// <returns>Count of subscribed charts</returns>
    int GetSubscriberCount();

    /// <summary>
    /// Updates the bid/ask prices globally and notifies the active chart.
    /// </summary>
    /// <param name="bid">Bid price</param>
    /// <param name="ask">Ask price</param>
    void UpdateBidAskPrices(double bid, double ask);
}
