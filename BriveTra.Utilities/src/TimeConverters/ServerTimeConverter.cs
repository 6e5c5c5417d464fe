/*
 * Estimates server time from two sources: the offset held in the shared TimeZoneManager, and the
 * last server reading passed to UpdateServerTime. Once UpdateServerTime has run, estimates add the
 * UTC time elapsed since that call to the stored reading. Before that call, or after Reset, they
 * fall back to UTC now plus the stored offset.
 */
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Utilities.TimeConverters;

public class ServerTimeConverter : ITimeConverter
{
    private readonly TimeZoneManager _timeZoneManager;
    private DateTime? _lastLocalRequestTime;
    private DateTime? _lastServerTime;

    public ServerTimeConverter()
    {
        _timeZoneManager = TimeZoneManager.Instance;
    }

    public DateTime LocalToServer(DateTime localTime)
    {
        return _timeZoneManager.ConvertToServerTime(localTime);
    }

    public DateTime ServerToLocal(DateTime serverTime)
    {
        return _timeZoneManager.ConvertToLocalTime(serverTime);
    }

    public async Task<DateTime> GetServerTimeAsync(CancellationToken cancellationToken = default)
    {
        // Completes synchronously with no request; the result comes only from cached state.
        await Task.CompletedTask;

        if (_lastServerTime.HasValue && _lastLocalRequestTime.HasValue)
        {
            var timeDiff = DateTime.UtcNow - _lastLocalRequestTime.Value;
            return _lastServerTime.Value.Add(timeDiff);
        }

        return _timeZoneManager.GetCurrentServerTime();
    }

    public void SetServerTimeOffset(TimeSpan offset)
    {
        _timeZoneManager.SetServerTimeOffset(offset);
    }

    public TimeSpan GetServerTimeOffset()
    {
        return _timeZoneManager.GetServerTimeOffset();
    }

    public void UpdateServerTime(DateTime serverTime)
    {
        _lastServerTime = serverTime;
        _lastLocalRequestTime = DateTime.UtcNow;

        // The offset uses a second UtcNow read, so it can differ by a few ticks from the stamp
        // above. Example: server 12:00:05 against local UTC 12:00:00 gives +5 s.
        var offset = serverTime - DateTime.UtcNow;
        _timeZoneManager.SetServerTimeOffset(offset);
    }

    public DateTime GetEstimatedServerTime()
    {
        if (_lastServerTime.HasValue && _lastLocalRequestTime.HasValue)
        {
            var timeDiff = DateTime.UtcNow - _lastLocalRequestTime.Value;
            return _lastServerTime.Value.Add(timeDiff);
        }

        return _timeZoneManager.GetCurrentServerTime();
    }

    public void Reset()
    {
        _lastServerTime = null;
        _lastLocalRequestTime = null;
        // The manager is a shared singleton, so this also resets the offsets and zones seen by
        // every other converter.
        _timeZoneManager.Reset();
    }
}
