using System;
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;
using BriveTra.Trading.Time;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Handles position update events from WebSocket
/// </summary>
public sealed class PositionUpdateHandler
{
    private readonly PositionCalculator _calculator;
    private readonly IPositionRepository _repository;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly ISymbolRepository _symbolRepository;
    private readonly ITimeProvider _timeProvider;

    public PositionUpdateHandler(IPositionRepository repository, PositionCalculator calculator,
        ISymbolRepository symbolRepository, ITimeProvider? timeProvider = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        _symbolParametersCache = SymbolParametersCache.Instance;
        // Time source can be injected so tests can control LastUpdateTime; the system clock is the
        // default.
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    /// <summary>
    /// Event raised when a position is added
    /// </summary>
    public event EventHandler<Position>? PositionAdded;

    /// <summary>
    /// Event raised when a position is updated
    /// </summary>
    public event EventHandler<Position>? PositionUpdated;

    /// <summary>
    /// Event raised when a position is closed
    /// </summary>
    public event EventHandler<TicketId>? PositionClosed;

    /// <summary>
    /// Handles a position event from WebSocket
    /// </summary>
    public void HandlePositionEvent(EnWebSocketEventType eventType, Position? position)
    {
        // Null payloads are dropped for every event type; event types not listed in the switch are
        // also ignored.
        if (position == null) return;

        switch (eventType)
        {
            case EnWebSocketEventType.NewPosition:
                // Position opened - add to repository
                HandleNewPosition(position);
                break;

            case EnWebSocketEventType.UpdatePosition:
                // Position updated - update in repository
                HandleUpdatePosition(position);
                break;

            case EnWebSocketEventType.ClosePosition:
            case EnWebSocketEventType.DeletePosition:
                // Position closed - remove from repository
                HandleClosePosition(position.Id);
                break;
        }
    }

    private void HandleNewPosition(Position position)
    {
        // Get symbol info
        var symbol = _symbolRepository.Get(position.SymbolId);
        if (symbol != null)
        {
            position.SymbolDigits = symbol.Digits;

            // Get SymbolParameters
            var symbolParams = _symbolParametersCache.Get(symbol.Id);

            // Get reference symbol
            var refSymbol = _symbolRepository.Get(symbol.ReferenceSymbolId);
            var refSymbolParams =
                refSymbol != null ? _symbolParametersCache.Get(symbol.ReferenceSymbolId) : null;

            // Calculate margin when the parameters and reference symbol are known
            if (symbolParams != null && refSymbol != null)
            {
                _calculator.CalculatePositionMargin(
                    position,
                    symbol,
                    symbolParams,
                    refSymbol,
                    refSymbolParams);
            }
        }

        // Add to repository
        _repository.AddOrUpdate(position);
        PositionAdded?.Invoke(this, position);
    }

    private void HandleUpdatePosition(Position position)
    {
        var existingPosition = _repository.Get(position.Id);
        if (existingPosition != null)
        {
            // Update the live fields
            existingPosition.CurrentPrice = position.CurrentPrice;
            existingPosition.ProfitLoss = position.ProfitLoss;
            existingPosition.Interest = position.Interest;
            existingPosition.StopLoss = position.StopLoss;
            existingPosition.TakeProfit = position.TakeProfit;
            // Stamped with local time rather than a server value so it reflects when this client
            // applied the change.
            existingPosition.LastUpdateTime = _timeProvider.UtcNow;

            _repository.Update(existingPosition);
            PositionUpdated?.Invoke(this, existingPosition);
        }
        else
        {
            // Position doesn't exist, add it
            HandleNewPosition(position);
        }
    }

    private void HandleClosePosition(TicketId positionId)
    {
        var removed = _repository.Remove(positionId);
        // PositionClosed fires only when something was actually removed, so duplicate Close/Delete
        // events notify once.
        if (removed)
        {
            PositionClosed?.Invoke(this, positionId);
        }
    }

    /// <summary>
    /// Updates positions from tick data.
    /// </summary>
    public void UpdatePositionsFromTick(SymbolId symbolId, double bid, double ask)
    {
        // GetBySymbolId returns a snapshot list, so the calculator and the notify loop touch the
        // same positions even if the cache changes meanwhile.
        var positions = _repository.GetBySymbolId(symbolId);
        _calculator.UpdateAllPositions(positions, symbolId, bid, ask);

        // Notify about updates
        foreach (var position in positions)
        {
            PositionUpdated?.Invoke(this, position);
        }
    }
}
