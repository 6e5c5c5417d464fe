/*
 * Turns a symbol's weekly trading window into per-day session lists. Both ends of the window
 * become minutes since Sunday 00:00 (day × 1440 + hour × 60 + minute). Each of the 7 × 1440
 * minutes of the week is then tested against that window. Every unbroken run of inside minutes
 * within one day becomes a SessionRange, added to both that day's quote list and its trade list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Models.Market.Symbols;

namespace GARVARIA.UI.Services;

/// <summary>
/// A symbol's trading week (TradingTimes.WeeklyOpenDay/From .. WeeklyCloseDay/To) cut into one
/// session per weekday, Sunday = 0 .. Saturday = 6. A symbol without trading times, or with an
/// empty window, trades all week.
/// </summary>
public static class SymbolSessionService
{
    public readonly record struct SessionRange(TimeOnly From, TimeOnly To, bool ToEndOfDay)
    {
        /// <summary>
        /// From is inclusive and To exclusive; ToEndOfDay stands for a session running to midnight,
        /// which a TimeOnly cannot hold as 24:00.
        /// </summary>
        public bool Contains(TimeOnly time) => time >= From && (ToEndOfDay || time < To);

        public override string ToString() => $"{From:HH\\:mm}-{(ToEndOfDay ? "24:00" : To.ToString("HH\\:mm"))}";
    }

    public sealed class DaySessions
    {
        public List<SessionRange> Quotes { get; } = new();
        public List<SessionRange> Trade { get; } = new();
        public bool IsTradeClosed => Trade.Count == 0;

        public string FormatQuotes() => Quotes.Count == 0 ? "-" : string.Join(", ", Quotes);
        public string FormatTrade() => Trade.Count == 0 ? "-" : string.Join(", ", Trade);
    }

    public static DaySessions[] BuildWeeklySessions(Symbol symbol)
    {
        var days = Enumerable.Range(0, 7).Select(_ => new DaySessions()).ToArray();
        var tt = symbol?.TradingTimes;
        // For example, a Monday 09:30 open gives 1 × 1440 + 9 × 60 + 30 = 2010. The weekday is
        // cast straight to a day number, so it must count from Sunday = 0.
        int open = tt == null ? 0 : (int)tt.WeeklyOpenDay * 1440 + tt.WeeklyOpenFrom.Hour * 60 + tt.WeeklyOpenFrom.Minute;
        int close = tt == null ? 0 : (int)tt.WeeklyCloseDay * 1440 + tt.WeeklyCloseTo.Hour * 60 + tt.WeeklyCloseTo.Minute;

        // Minutes of the week in the window; open == close means the whole week.
        bool InWindow(int minute) => open == close || (open < close ? minute >= open && minute < close : minute >= open || minute < close);

        // Each day is cut at midnight, so a session that runs over midnight shows as one range
        // ending 24:00 and another starting 00:00 on the next day.
        for (int d = 0; d < 7; d++)
        {
            int start = -1;
            // Looping to m = 1440, one past the day's last minute, forces inside to false there,
            // so a run still open at midnight is closed and recorded with ToEndOfDay set.
            for (int m = 0; m <= 1440; m++)
            {
                bool inside = m < 1440 && InWindow(d * 1440 + m);
                if (inside && start < 0)
                    start = m;
                else if (!inside && start >= 0)
                {
                    // When m is 1440, To is TimeOnly.MinValue only as a filler; the true flag is
                    // what makes Contains and ToString treat the range as running to the end of
                    // the day.
                    var range = new SessionRange(new TimeOnly(start / 60, start % 60), m == 1440 ? TimeOnly.MinValue : new TimeOnly(m / 60, m % 60), m == 1440);
                    days[d].Quotes.Add(range);
                    days[d].Trade.Add(range);
                    start = -1;
                }
            }
        }
        return days;
    }
}
