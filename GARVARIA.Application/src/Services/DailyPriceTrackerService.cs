/*
 * Keeps the latest bid, ask and time of each symbol name in one dictionary under one lock, so
 * updates, reads and clearing can come from different threads. The event is raised only after the
 * lock is released, so a handler can call GetPriceData without waiting on the update that raised
 * it. Clear raises no event.
 */
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Application.Services;

/// <summary>
/// Latest bid and ask of each symbol; raises OnPriceUpdated with the symbol name after each update.
/// </summary>
public class DailyPriceTrackerService
{
    private readonly Dictionary<string, DailyPriceData> _prices = new();
    private readonly object _lock = new();

    public event Action<string>? OnPriceUpdated;

    public void UpdatePrice(string symbol, SymbolId symbolId, double bid, double ask, DateTime? time)
    {
        lock (_lock)
        {
            // Each update replaces the whole entry with a new object, and a missing time becomes
            // the current UTC time.
            _prices[symbol] = new DailyPriceData
            {
                Symbol = symbol,
                SymbolId = symbolId,
                BidCurrent = bid,
                AskCurrent = ask,
                LastUpdate = time ?? DateTime.UtcNow
            };
        }

        OnPriceUpdated?.Invoke(symbol);
    }

    public DailyPriceData? GetPriceData(string symbol)
    {
        lock (_lock)
        {
            return _prices.TryGetValue(symbol, out var data) ? data : null;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _prices.Clear();
        }
    }
}

public class DailyPriceData
{
    public string Symbol { get; set; } = string.Empty;
    public SymbolId SymbolId { get; set; }
    public double BidCurrent { get; set; }
    public double AskCurrent { get; set; }
    public DateTime LastUpdate { get; set; }
}
