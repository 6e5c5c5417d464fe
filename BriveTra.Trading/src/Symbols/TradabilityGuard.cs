using System.Runtime.CompilerServices;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols;

/// <summary>
/// Stateless tradability checks run before an order is processed.
/// All inputs come from the in-memory <see cref="ISymbolRepository"/>.
/// </summary>
public static class TradabilityGuard
{
    /// <summary>
    /// Validates an opening order by delegating to the repository's
    /// tradability check for the given volume and side.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SymbolTradabilityResult CheckOpen(
        ISymbolRepository symbolRepository,
        SymbolId symbolId,
        double volume,
        EnSideType side) => symbolRepository.IsTradable(symbolId, volume, side);

    /// <summary>
    /// Validates a closing order. Enforces trade status and trading
    /// window but NOT min / max / step. Allows when the symbol has no
    /// trade status or no trading times in cache.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SymbolTradabilityResult CheckClose(
        ISymbolRepository symbolRepository,
        SymbolId symbolId,
        DateTime? utcNow = null)
    {
        // A null status means the symbol has no trade status in the cache, which is treated as
        // permission to close rather than as an error.
        var mode = symbolRepository.GetTradeStatus(symbolId);
        if (mode == null)
            return SymbolTradabilityResult.Allow();

        // Any status other than Open blocks closing, so a close-only status would also be refused
        // here.
        if (mode != EnTradeStatus.Open)
            return SymbolTradabilityResult.Deny(EnTradabilityReason.TradeStatusClosed);

        var times = symbolRepository.GetTradingTimes(symbolId);
        // No trading times cached means no window restriction; expiry, weekly and daily checks are
        // all skipped.
        if (times == null)
            return SymbolTradabilityResult.Allow();

        // utcNow is injectable so tests can pin the clock; the window maths assumes a UTC value.
        if (!IsInsideWindow(times, utcNow ?? DateTime.UtcNow))
            return SymbolTradabilityResult.Deny(EnTradabilityReason.MarketClosed);

        return SymbolTradabilityResult.Allow();
    }

    /// <summary>
    /// Maps a denied <see cref="SymbolTradabilityResult"/> to an
    /// <see cref="ApiResponse{T}"/>. <paramref name="operation"/> is
    /// prepended to the human-readable message.
    /// </summary>
    public static ApiResponse<T> ToErrorResponse<T>(
        SymbolTradabilityResult result,
        string operation)
    {
        // Only the reason is used; a result that allows trading still yields a failed response
        // with the default message, so call this only on denials.
        var (message, errorCode) = Describe(result.Reason, operation);

        return new ApiResponse<T>
        {
            Success = false,
            Message = message,
            ErrorCode = errorCode,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Converts an <see cref="EnTradabilityReason"/> into the
    /// human-readable message + error code pair.
    /// </summary>
    public static (string Message, string ErrorCode) Describe(
        EnTradabilityReason reason,
        string operation)
    {
        switch (reason)
        {
            case EnTradabilityReason.SymbolNotFound:
                return ($"{operation} rejected: symbol is not available.", "SYMBOL_NOT_FOUND");
            case EnTradabilityReason.VolumeInvalid:
                return ($"{operation} rejected: volume must be a positive number.", "VOLUME_INVALID");
            case EnTradabilityReason.VolumeBelowMinimum:
                return ($"{operation} rejected: volume is below the symbol's minimum.", "VOLUME_BELOW_MIN");
            case EnTradabilityReason.VolumeAboveMaximum:
                return ($"{operation} rejected: volume exceeds the symbol's maximum.", "VOLUME_ABOVE_MAX");
            case EnTradabilityReason.VolumeNotMultipleOfStep:
                return ($"{operation} rejected: volume must be a multiple of the symbol's step.", "VOLUME_STEP");
            case EnTradabilityReason.MarketClosed:
                return ($"{operation} rejected: market is closed for this symbol.", "MARKET_CLOSED");
            case EnTradabilityReason.TradeStatusClosed:
                return ($"{operation} rejected: trading is currently disabled for this symbol.", "TRADE_STATUS_CLOSED");
            case EnTradabilityReason.SideNotAllowedByTradeMode:
                return ($"{operation} rejected: this side is not allowed by the symbol's trade mode.", "SIDE_NOT_ALLOWED");
            case EnTradabilityReason.TradeTypeJustClose:
                return ($"{operation} rejected: only closing is allowed for this symbol.", "JUST_CLOSE");
            case EnTradabilityReason.EquityNonPositive:
                return ($"{operation} rejected: account equity is zero or negative.", "EQUITY_NON_POSITIVE");
            default:
                // Reasons not listed above fall back to a generic code instead of throwing.
                return ($"{operation} rejected.", "TRADABILITY_DENIED");
        }
    }

    /// <summary>
    /// Expiry + weekly + daily close window check.
    ///  - Past the expiry date (when enabled): reject.
    ///  - Outside the weekly open/close window (when configured): reject.
    ///  - Inside any daily close window: reject.
    ///
    /// Weekly comparisons are done on the packed (day-of-week * 24 * 60 + minutes)
    /// axis so wrap-around windows work transparently.
    /// </summary>
    private static bool IsInsideWindow(TradingTimes times, DateTime utcNow)
    {
        if (times.EnableExpiry && times.ExpiryDate.HasValue)
        {
            var today = DateOnly.FromDateTime(utcNow);
            // Comparison is by date only, so trading is still allowed on the expiry day itself and
            // refused from the next day.
            if (today > times.ExpiryDate.Value)
                return false;
        }

        // Minute of the week with Sunday as day 0, in the range 0 to 10079. Example: Monday 09:30
        // is 1*1440 + 570 = 2010.
        var nowMinutesOfWeek = (int)utcNow.DayOfWeek * 24 * 60 + utcNow.Hour * 60 + utcNow.Minute;

        // All four weekly fields at their defaults means no weekly window is configured, so the
        // weekly check is skipped.
        if (!(times.WeeklyOpenFrom == default &&
              times.WeeklyCloseTo == default &&
              times.WeeklyOpenDay == default &&
              times.WeeklyCloseDay == default))
        {
            var from = (int)times.WeeklyOpenDay * 24 * 60
                     + times.WeeklyOpenFrom.Hour * 60
                     + times.WeeklyOpenFrom.Minute;
            var to = (int)times.WeeklyCloseDay * 24 * 60
                   + times.WeeklyCloseTo.Hour * 60
                   + times.WeeklyCloseTo.Minute;

            // A window whose open and close fall on the same minute is treated as always open, not
            // as always shut.
            if (from != to)
            {
                // When from > to the window wraps past Saturday midnight. Example: Friday 22:00
                // (8520) to Monday 06:00 (1800) is open at Sunday 12:00 (720). The close minute
                // itself is outside.
                var inside = from < to
                    ? (nowMinutesOfWeek >= from && nowMinutesOfWeek < to)
                    : (nowMinutesOfWeek >= from || nowMinutesOfWeek < to);
                if (!inside)
                    return false;
            }
        }

        var daily = times.DailyClosingTimes;
        if (daily != null && daily.Count > 0)
        {
            var currentMinutes = utcNow.Hour * 60 + utcNow.Minute;
            for (var i = 0; i < daily.Count; i++)
            {
                var window = daily[i];
                var fromMinutes = window.From.Hour * 60 + window.From.Minute;
                var toMinutes = window.To.Hour * 60 + window.To.Minute;
                // Zero-length daily windows are ignored so they cannot close the market for the
                // whole day.
                if (fromMinutes == toMinutes)
                    continue;

                // Same wrap rule as the weekly check: 23:00 to 01:00 closes 23:00 through 00:59,
                // with the end minute open again.
                var inWindow = fromMinutes < toMinutes
                    ? (currentMinutes >= fromMinutes && currentMinutes < toMinutes)
                    : (currentMinutes >= fromMinutes || currentMinutes < toMinutes);

                if (inWindow)
                    return false;
            }
        }

        return true;
    }
}
