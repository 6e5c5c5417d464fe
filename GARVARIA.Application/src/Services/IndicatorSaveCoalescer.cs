using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Services;

/// <summary>
/// Gathers rapid indicator changes of a chart into one save: a request is written once no newer
/// request for the same key came within the debounce time.
/// </summary>
public sealed class IndicatorSaveCoalescer : IDisposable
{
    private readonly IndicatorPersistenceService _persistence;
    private readonly int _debounceMs;
    private readonly Dictionary<string, (List<IndicatorInstance> Instances, CancellationTokenSource Cts)> _pending = new();
    private readonly object _lock = new();

    public IndicatorSaveCoalescer(IndicatorPersistenceService persistence, int debounceMs)
    {
        _persistence = persistence;
        _debounceMs = debounceMs;
    }

    public void RequestSave(string compositeId, List<IndicatorInstance> instances)
    {
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_pending.TryGetValue(compositeId, out var previous)) previous.Cts.Cancel();
            _pending[compositeId] = (instances.ToList(), cts);
        }

        _ = SaveAfterDelayAsync(compositeId, cts);
    }

    /// <summary>
    /// Drops any pending save for the key and writes the given list now.
    /// </summary>
    public Task ForceSaveAsync(string compositeId, List<IndicatorInstance> instances)
    {
        lock (_lock)
        {
            if (_pending.Remove(compositeId, out var previous)) previous.Cts.Cancel();
        }
        return _persistence.SaveIndicatorsAsync(compositeId, instances);
    }

    private async Task SaveAfterDelayAsync(string compositeId, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(_debounceMs, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        List<IndicatorInstance> instances;
        lock (_lock)
        {
            if (!_pending.TryGetValue(compositeId, out var pending) || pending.Cts != cts) return;
            _pending.Remove(compositeId);
            instances = pending.Instances;
        }

        try
        {
            await _persistence.SaveIndicatorsAsync(compositeId, instances);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Pending saves are written at once rather than lost.
    /// </summary>
    public void Dispose()
    {
        List<KeyValuePair<string, (List<IndicatorInstance> Instances, CancellationTokenSource Cts)>> pending;
        lock (_lock)
        {
            pending = _pending.ToList();
            _pending.Clear();
        }

        foreach (var (compositeId, (instances, cts)) in pending)
        {
            cts.Cancel();
            try
            {
                _persistence.SaveIndicatorsAsync(compositeId, instances).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }
    }
}
