using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Represents a daily time window during which trading is temporarily halted.
/// </summary>
public sealed class DailyClosingTime
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DailyClosingTime"/> class.
    /// </summary>
    /// <param name="from">The daily trading stop time.</param>
    /// <param name="to">The daily trading resume time.</param>
    public DailyClosingTime(TimeOnly from, TimeOnly to)
    {
        // No check that From precedes To, so a window across midnight can be represented.
        From = from;
        To = to;
    }

    /// <summary>
    /// For serializers; both times default to midnight.
    /// </summary>
    public DailyClosingTime()
    {
    }

    /// <summary>
    /// The time when trading stops on a daily basis.
    /// </summary>
    public TimeOnly From { get; set; }

    /// <summary>
    /// The time when trading resumes after the daily stop.
    /// </summary>
    public TimeOnly To { get; set; }
}
