/*
 * Converts and formats times between UTC, the local zone and server time by delegating to the
 * TimeZoneManager singleton, so every instance reads the same local zone and server offset. The
 * formatting methods convert only UTC-kind values; Local and Unspecified values are printed as
 * given.
 */
using System.Globalization;

namespace BriveTra.Utilities.TimeConverters;

public class LocalTimeConverter
{
    private readonly TimeZoneManager _timeZoneManager;

    public LocalTimeConverter()
    {
        _timeZoneManager = TimeZoneManager.Instance;
    }

    public DateTime UtcToLocal(DateTime utcTime)
    {
        if (utcTime.Kind != DateTimeKind.Utc)
        {
            // A Local or Unspecified value is relabelled as UTC without shifting its clock
            // reading, because ConvertTimeFromUtc rejects a Local-kind value.
            utcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
        }

        return TimeZoneInfo.ConvertTimeFromUtc(utcTime, _timeZoneManager.GetLocalTimeZone());
    }

    public DateTime LocalToUtc(DateTime localTime)
    {
        return TimeZoneInfo.ConvertTimeToUtc(localTime, _timeZoneManager.GetLocalTimeZone());
    }

    public DateTime ServerToLocal(DateTime serverTime)
    {
        return _timeZoneManager.ConvertToLocalTime(serverTime);
    }

    public DateTime LocalToServer(DateTime localTime)
    {
        return _timeZoneManager.ConvertToServerTime(localTime);
    }

    public DateTime GetCurrentLocalTime()
    {
        return _timeZoneManager.GetCurrentLocalTime();
    }

    public string FormatLocalTime(DateTime dateTime, string format = "yyyy-MM-dd HH:mm:ss")
    {
        var localTime = dateTime.Kind == DateTimeKind.Utc ? UtcToLocal(dateTime) : dateTime;
        return localTime.ToString(format);
    }

    public string FormatLocalDate(DateTime dateTime, string format = "yyyy-MM-dd")
    {
        var localTime = dateTime.Kind == DateTimeKind.Utc ? UtcToLocal(dateTime) : dateTime;
        return localTime.ToString(format);
    }

    public DateTime ParseLocalTime(string timeString, string format = "yyyy-MM-dd HH:mm:ss")
    {
        // A null provider means the current culture supplies the format symbols, and a string that
        // does not match the format throws FormatException.
        return DateTime.ParseExact(timeString, format, null);
    }

    public bool TryParseLocalTime(string timeString, string format, out DateTime result)
    {
        return DateTime.TryParseExact(timeString, format, null, DateTimeStyles.None, out result);
    }
}
