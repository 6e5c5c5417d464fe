using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Create always gives ExpiryDate a value, even when enableExpiry is false, so a non-null
/// ExpiryDate alone does not mean expiry is enabled.
/// </summary>
public sealed class TradingTimes
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TradingTimes"/> class with all schedule parameters.
    /// </summary>
    private TradingTimes(
        bool enableExpiry,
        DateOnly expiryDate,
        DayOfWeek weeklyOpenDay,
        TimeOnly weeklyOpenFrom,
        DayOfWeek weeklyCloseDay,
        TimeOnly weeklyCloseTo,
        List<DailyClosingTime> dailyClosingTimes)
    {
        // Only reachable through Create; the list is stored as passed, so later changes the caller
        // makes to it show up here.
        EnableExpiry = enableExpiry;
        ExpiryDate = expiryDate;
        WeeklyOpenDay = weeklyOpenDay;
        WeeklyOpenFrom = weeklyOpenFrom;
        WeeklyCloseDay = weeklyCloseDay;
        WeeklyCloseTo = weeklyCloseTo;
        DailyClosingTimes = dailyClosingTimes;
    }

    /// <summary>
    /// Used by serializers; it leaves ExpiryDate null, both weekdays at Sunday, both times at
    /// midnight and DailyClosingTimes null.
    /// </summary>
    public TradingTimes()
    {
    }

    /// <summary>
    /// Factory for creating a new <see cref="TradingTimes"/> instance.
    /// </summary>
    public static TradingTimes Create(
        bool enableExpiry,
        DateOnly expiryDate,
        DayOfWeek weeklyOpenDay,
        TimeOnly weeklyOpenFrom,
        DayOfWeek weeklyCloseDay,
        TimeOnly weeklyCloseTo,
        List<DailyClosingTime> dailyClosingTimes) =>
        new(enableExpiry, expiryDate, weeklyOpenDay, weeklyOpenFrom, weeklyCloseDay, weeklyCloseTo, dailyClosingTimes);

    /// <summary>
    /// Indicates whether an expiration applies to the trading period.
    /// </summary>
    public bool EnableExpiry { get; set; }

    /// <summary>
    /// The official expiration date when <see cref="EnableExpiry"/> is <c>true</c>.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }

    /// <summary>
    /// The day on which weekly trading opens.
    /// </summary>
    public DayOfWeek WeeklyOpenDay { get; set; }

    /// <summary>
    /// The time at which trading opens each week.
    /// </summary>
    public TimeOnly WeeklyOpenFrom { get; set; }

    /// <summary>
    /// The day on which weekly trading closes.
    /// </summary>
    public DayOfWeek WeeklyCloseDay { get; set; }

    /// <summary>
    /// The time at which trading closes each week.
    /// </summary>
    public TimeOnly WeeklyCloseTo { get; set; }

    /// <summary>
    /// Collection of daily trading break intervals.
    /// </summary>
    public List<DailyClosingTime> DailyClosingTimes { get; set; }
}
