/*
 * Holds process-wide time settings in a lazily created singleton: the local zone, a server zone, a
 * server offset from UTC, and an optional GMT offset with a flag recording whether it was set.
 * Server time is modelled as UTC plus the offset, which ConvertToServerTime adds and
 * ConvertToLocalTime removes. The stored server zone plays no part in these conversions. The
 * fields are read and written without locking.
 */
namespace BriveTra.Utilities.TimeConverters;

public sealed class TimeZoneManager
{
    private TimeSpan _gmtOffset;
    private bool _hasGmtOffset;
    private TimeZoneInfo _localTimeZone;
    private TimeSpan _serverTimeOffset;
    private TimeZoneInfo _serverTimeZone;

    /// <summary>
    /// Lazy's default mode builds the instance in a thread-safe way, so only one is ever created.
    /// </summary>
    private static readonly Lazy<TimeZoneManager> _instance = new(() => new TimeZoneManager());

    private TimeZoneManager()
    {
        _localTimeZone = TimeZoneInfo.Local;
        _serverTimeZone = TimeZoneInfo.Utc;
        _serverTimeOffset = TimeSpan.Zero;
        _gmtOffset = TimeSpan.Zero;
        _hasGmtOffset = false;
    }

    public static TimeZoneManager Instance => _instance.Value;

    public void SetServerTimeZone(TimeZoneInfo timeZone)
    {
        _serverTimeZone = timeZone ?? TimeZoneInfo.Utc;
    }

    public void SetServerTimeOffset(TimeSpan offset)
    {
        _serverTimeOffset = offset;
    }

    public TimeSpan GetServerTimeOffset()
    {
        return _serverTimeOffset;
    }

    public TimeZoneInfo GetLocalTimeZone()
    {
        return _localTimeZone;
    }

    public TimeZoneInfo GetServerTimeZone()
    {
        return _serverTimeZone;
    }

    public DateTime ConvertToServerTime(DateTime localDateTime)
    {
        if (localDateTime.Kind == DateTimeKind.Utc)
        {
            // UTC input skips zone conversion; Unspecified and Local inputs are both read as
            // local-zone time below.
            return localDateTime.Add(_serverTimeOffset);
        }

        var utcTime = TimeZoneInfo.ConvertTimeToUtc(localDateTime, _localTimeZone);
        return utcTime.Add(_serverTimeOffset);
    }

    public DateTime ConvertToLocalTime(DateTime serverDateTime)
    {
        // The input is treated as UTC plus the offset whatever its Kind; with an offset of +2 h,
        // 14:00 server time becomes 12:00 UTC before moving to the local zone.
        var utcTime = serverDateTime.Subtract(_serverTimeOffset);
        return TimeZoneInfo.ConvertTimeFromUtc(utcTime, _localTimeZone);
    }

    public DateTime GetCurrentServerTime()
    {
        return DateTime.UtcNow.Add(_serverTimeOffset);
    }

    public DateTime GetCurrentLocalTime()
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _localTimeZone);
    }

    public void SetGmtOffset(TimeSpan gmtOffset)
    {
        _gmtOffset = gmtOffset;
        _hasGmtOffset = true;
    }

    public bool HasGmtOffset()
    {
        return _hasGmtOffset;
    }

    public DateTime GetCurrentGmtOffsetTime()
    {
        return DateTime.UtcNow.Add(_gmtOffset);
    }

    public void Reset()
    {
        _serverTimeOffset = TimeSpan.Zero;
        _gmtOffset = TimeSpan.Zero;
        _hasGmtOffset = false;
        _serverTimeZone = TimeZoneInfo.Utc;
        _localTimeZone = TimeZoneInfo.Local;
    }
}
