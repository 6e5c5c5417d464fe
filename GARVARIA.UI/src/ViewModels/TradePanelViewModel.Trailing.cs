using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Trailing stops (panel menu → Trailing Stop): once a position is in profit by more than the
/// distance, its stop loss follows the price at that distance and never moves back.
/// </summary>
public partial class TradePanelViewModel
{
    /// <summary>
    /// Trailing distance in points per ticket. Ticks and the UI may use these concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<TicketId, int> _trailingPoints = new();
    /// <summary>
    /// A ticket is present while a move is in flight. TryAdd then fails, so ticks skip that
    /// position until the move ends.
    /// </summary>
    private readonly ConcurrentDictionary<TicketId, bool> _trailingBusy = new();
    private bool _trailingTicksAttached;

    /// <summary>Arms a trailing stop of this many points on the position; 0 turns it off.</summary>
    public void SetTrailingStop(PositionViewModel position, int points)
    {
        // Zero or a negative value turns trailing off and shows 0.
        if (points > 0)
            _trailingPoints[position.Ticket] = points;
        else
            _trailingPoints.TryRemove(position.Ticket, out _);
        position.TrailingPoints = Math.Max(points, 0);
        position.TrailingActive = points > 0;
        Journal.Add(JournalSource.Trading, points > 0
            ? $"Trailing stop {points} points set on {position.Symbol} #{position.Ticket}"
            : $"Trailing stop removed from {position.Symbol} #{position.Ticket}");

        var client = BriveTraClientService.Instance.Client;
        // The tick handler is attached once, on the first call that finds a client.
        if (client != null && !_trailingTicksAttached)
        {
            client.MarketData.TickReceived += OnTickForTrailingStop;
            _trailingTicksAttached = true;
        }
    }

    /// <summary>
    /// The new stop loss for a trailing distance, or null when it should not move: a buy trails
    /// the bid once bid - open exceeds the distance and only upwards; a sell trails the ask
    /// downwards.
    /// </summary>
    public static double? TrailingStopFor(bool isBuy, double openPrice, double? stopLoss, double bid, double ask, double distance)
    {
        if (isBuy)
        {
            double target = bid - distance;
            // A stop of null or at most 0 counts as none, and an equal target does not move it.
            // Buy example: open 1.1000, distance 0.0020, bid 1.1030 gives 1.1010. A stop already
            // at 1.1015 stays.
            return bid - openPrice > distance && (stopLoss is not > 0 || target > stopLoss.Value) ? target : null;
        }
        double sellTarget = ask + distance;
        // Sell example: open 1.1000, distance 0.0020, ask 1.0970 gives 1.0990. It moves only if
        // below the current stop.
        return openPrice - ask > distance && (stopLoss is not > 0 || sellTarget < stopLoss.Value) ? sellTarget : null;
    }

    private void OnTickForTrailingStop(object? sender, MarketTickQuote tick)
    {
        if (_isDisposed || tick == null || _trailingPoints.IsEmpty)
            return;
        // The rows are copied so changes to Positions during the loop do not disturb it.
        foreach (var position in Positions.ToArray())
        {
            if (position.SymbolId != tick.SymbolId || !_trailingPoints.TryGetValue(position.Ticket, out int points))
                continue;
            // Points are converted to price units. For example, 25 points at 5 digits is 0.00025.
            double distance = points * Math.Pow(10, -position.SymbolDigits);
            var newStop = TrailingStopFor(position.IsBuy, position.Price, position.StopLossValue, tick.Bid, tick.Ask, distance);
            if (newStop == null || !_trailingBusy.TryAdd(position.Ticket, true))
                continue;
            // The stop is rounded to the symbol's digits. The move is not awaited, and the busy
            // mark keeps it single per ticket.
            _ = MoveTrailingStopAsync(position, Math.Round(newStop.Value, position.SymbolDigits));
        }
    }

    private async Task MoveTrailingStopAsync(PositionViewModel position, double stopLoss)
    {
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null)
                return;
            // An existing SL/TP order of the position keeps its take profit. Otherwise a new one
            // takes the row's take profit when above 0.
            var existing = (await client.Trading.GetAllSLTPOrdersAsync())?.Data?.FirstOrDefault(o => o.PositionId == position.Ticket);
            var result = existing != null
                ? await client.Trading.UpdateSLTPOrderAsync(existing.Id, position.Lots, stopLoss, existing.TakeProfit)
                : await client.Trading.CreateSLTPOrderAsync(position.Ticket, position.Lots, stopLoss, position.TakeProfitValue is > 0 ? position.TakeProfitValue : null);
            // The row changes only on success. On failure it stays as it was, and a later tick may
            // try again.
            if (result?.Success == true)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    position.StopLoss = stopLoss;
                    position.StopLossValue = stopLoss;
                    position.StopLossDisplay = stopLoss.ToString($"F{position.SymbolDigits}");
                    position.TrailingActive = true;
                });
                Journal.Add(JournalSource.Trading, $"Trailing stop moved on {position.Symbol} #{position.Ticket} to {stopLoss.ToString($"F{position.SymbolDigits}")}");
            }
        }
        catch (Exception ex)
        {
            Journal.Add(JournalSource.Trading, $"Trailing stop not moved on #{position.Ticket}: {ex.Message}");
        }
        finally
        {
            // The busy mark is cleared on every path, including a missing client or an exception,
            // so trailing resumes on the next tick.
            _trailingBusy.TryRemove(position.Ticket, out _);
        }
    }
}
