/*
 * Decides from a symbol's trading-time settings whether it can be traded at a given UTC moment.
 * Check applies its rules in order: expiry date, the day's trade sessions from
 * SymbolSessionService, the weekly open and close window, then the daily closing ranges. It
 * returns the first closing reason it finds, or open with no reason. A missing symbol or missing
 * settings count as open.
 */
using System;
using System.Linq;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

public static class MarketStatusService
{
    private const string DefaultClosedMessage = "Market Is Close";

    public readonly struct MarketStatus
    {
        public MarketStatus(bool isOpen, string? reason)
        {
            IsOpen = isOpen;
            Reason = reason;
        }

        public bool IsOpen { get; }
        public bool IsClosed => !IsOpen;
        public string? Reason { get; }
    }

    public static MarketStatus Check(BriveTra.Core.Models.Market.Symbols.Symbol? symbol, DateTime? utcNow = null)
    {
        if (symbol == null)
            return new MarketStatus(true, null);

        DateTime utcTime = utcNow ?? DateTime.UtcNow;
        var tradingTimes = symbol.TradingTimes;
        if (tradingTimes == null)
            return new MarketStatus(true, null);

        if (tradingTimes.EnableExpiry && tradingTimes.ExpiryDate != null)
        {
            DateOnly expiry = tradingTimes.ExpiryDate.Value;
            // The expiry day itself is still open; only later dates close the symbol.
            if (DateOnly.FromDateTime(utcTime) > expiry)
                return new MarketStatus(false, $"{DefaultClosedMessage} (Expired on {expiry:yyyy-MM-dd})");
        }

        var weeklySessions = SymbolSessionService.BuildWeeklySessions(symbol);
        // The table is indexed by (int)DayOfWeek, where Sunday is 0.
        var sessionForDay = weeklySessions[(int)utcTime.DayOfWeek];
        TimeOnly now = TimeOnly.FromDateTime(utcTime);

        if (sessionForDay.IsTradeClosed)
            return new MarketStatus(false, DefaultClosedMessage);

        bool inTradeSession = sessionForDay.Trade.Any(r => r.Contains(now));
        if (!inTradeSession)
            return new MarketStatus(false, DefaultClosedMessage);

        if (!IsWithinWeeklyWindow(tradingTimes, utcTime))
            return new MarketStatus(false, DefaultClosedMessage);

        if (tradingTimes.DailyClosingTimes != null && tradingTimes.DailyClosingTimes.Count > 0)
        {
            foreach (var dctRange in tradingTimes.DailyClosingTimes!)
            {
                if (IsWithinTimeRange(now, dctRange.From, dctRange.To))
                    return new MarketStatus(false, DefaultClosedMessage);
            }
        }

        return new MarketStatus(true, null);
    }

    private static bool IsWithinWeeklyWindow(BriveTra.Core.Models.Market.Symbols.TradingTimes tt, DateTime nowUtc)
    {
        // All fields at their defaults (Sunday 00:00 to Sunday 00:00) means no weekly window is
        // set.
        if (tt.WeeklyOpenFrom == default && tt.WeeklyCloseTo == default &&
            tt.WeeklyOpenDay == DayOfWeek.Sunday && tt.WeeklyCloseDay == DayOfWeek.Sunday)
            return true;

        int current = MinutesFromWeekStart(nowUtc.DayOfWeek, TimeOnly.FromDateTime(nowUtc));
        int openMin = MinutesFromWeekStart(tt.WeeklyOpenDay, tt.WeeklyOpenFrom);
        int closeMin = MinutesFromWeekStart(tt.WeeklyCloseDay, tt.WeeklyCloseTo);

        if (openMin == closeMin)
            return true;

        // The interval is half-open, so the close minute itself counts as closed.
        if (openMin < closeMin)
            return current >= openMin && current < closeMin;

        // Otherwise the window wraps past the end of the week. Open Friday 23:00 (8580) and close
        // Monday 01:00 (1500) put Saturday 10:00 (9240) inside.
        return current >= openMin || current < closeMin;
    }

    /// <summary>
    /// Minutes since Sunday 00:00, from 0 to 10079; seconds are ignored.
    /// </summary>
    private static int MinutesFromWeekStart(DayOfWeek day, TimeOnly time)
        => ((int)day * 24 * 60) + time.Hour * 60 + time.Minute;

    private static bool IsWithinTimeRange(TimeOnly now, TimeOnly from, TimeOnly to)
    {
        // Here equal bounds mean an empty range, whereas equal weekly bounds mean always open.
        if (from == to)
            return false;

        if (from < to)
            return now >= from && now < to;

        // Overnight range (crosses midnight).
        return now >= from || now < to;
    }
}
