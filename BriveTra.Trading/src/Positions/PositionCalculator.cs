using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Orchestrates position profit/loss and margin calculations.
/// Acts as a bridge between position domain model and calculation services.
/// </summary>
public sealed class PositionCalculator
{
    private readonly IMarginCalculator _marginCalculator;
    private readonly IProfitCalculator _profitCalculator;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly ISymbolRepository _symbolRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionCalculator"/> class.
    /// </summary>
    /// <param name="profitCalculator">Profit calculation service.</param>
    /// <param name="marginCalculator">Margin calculation service.</param>
    /// <param name="symbolRepository">Symbol repository for looking up symbol details.</param>
    public PositionCalculator(
        IProfitCalculator profitCalculator,
        IMarginCalculator marginCalculator,
        ISymbolRepository symbolRepository)
    {
        _profitCalculator = profitCalculator ?? throw new ArgumentNullException(nameof(profitCalculator));
        _marginCalculator = marginCalculator ?? throw new ArgumentNullException(nameof(marginCalculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));

        // Client parameters come from a process-wide singleton, not from the constructor, so they
        // cannot be replaced per instance.
        _symbolParametersCache = SymbolParametersCache.Instance;
    }

    /// <summary>
    /// Calculates and updates profit/loss for a position based on current market prices.
    /// </summary>
    /// <param name="position">Position to calculate profit/loss for.</param>
    /// <param name="currentPrice">Current market price (bid or ask based on position side).</param>
    /// <param name="symbol">Symbol information.</param>
    /// <param name="clientSymbol">Client symbol parameters (may be null).</param>
    /// <param name="refSymbolInfo">Reference symbol information (may be null).</param>
    /// <param name="clientRefSymbol">Reference symbol parameters (may be null).</param>
    public void CalculatePositionProfitLoss(
        Position position,
        double currentPrice,
        Symbol symbol,
        SymbolParameters clientSymbol,
        Symbol refSymbolInfo,
        SymbolParameters clientRefSymbol)
    {
        // Null position or symbol is silently ignored; the position keeps its previous figures.
        if (position == null || symbol == null)
            return;

        try
        {
            var bid = symbol.Bid;
            var ask = symbol.Ask;

            // Only ask gets the client spread; bid stays the raw symbol bid.
            if (clientSymbol != null)
                ask = _profitCalculator.CalculateAskWithSpread(clientSymbol.SpreadType, clientSymbol.SpreadValue,
                    symbol.Digits, symbol.Bid, symbol.Ask);
            // Determine reference symbol bid/ask
            var referenceBid = 1.0;
            // Defaults of 1.0 make the reference price neutral when there is no reference symbol;
            // both the symbol and its parameters are needed to use real prices.
            var referenceAsk = 1.0;

            if (refSymbolInfo != null && clientRefSymbol != null)
            {
                referenceBid = refSymbolInfo.Bid;
                referenceAsk = _profitCalculator.CalculateAskWithSpread(clientRefSymbol.SpreadType,
                    clientRefSymbol.SpreadValue,
                    refSymbolInfo.Digits, refSymbolInfo.Bid, refSymbolInfo.Ask);
            }

            // Calculate current closing price based on position side
            // Buy positions close at bid, Sell positions close at ask
            var closingPrice = position.Side == EnSideType.Buy ? bid : ask;
            // Follows the same side rule as the closing price so commission uses matching sides of
            // both quotes.
            var referenceClosingPrice = position.Side == EnSideType.Buy ? referenceBid : referenceAsk;

            // Calculate estimated close commission
            double estimatedCommission = 0;
            // A missing close commission value counts as zero; without client parameters no
            // commission is estimated at all.
            if (clientSymbol != null)
                estimatedCommission = _profitCalculator.CalculateCloseCommission(
                    clientSymbol.CloseCommissionType,
                    clientSymbol.CloseCommissionValue ?? 0,
                    symbol.ContractSize,
                    position.Amount,
                    closingPrice,
                    referenceClosingPrice,
                    symbol.ReferenceSymbolCalculationType);

            // Calculate profit/loss
            try
            {
                var profitLoss = _profitCalculator.CalculateProfitLoss(
                    position.Side,
                    position.OpenPrice,
                    closingPrice,
                    position.Amount,
                    symbol.ContractSize,
                    estimatedCommission,
                    position.Interest,
                    symbol.CalculationType,
                    symbol.ReferenceSymbolCalculationType,
                    referenceBid,
                    referenceAsk);

                // Update position
                position.CurrentPrice = closingPrice;
                // UpdateCurrentPrice then receives the same closingPrice, which carries the
                // spread-adjusted ask, so the shown price matches the price used for profit/loss.
                position.UpdateCurrentPrice(closingPrice);
                position.UpdateProfitLoss(profitLoss);
            }
            catch (Exception ex)
            {
                // The inner catch keeps a failed calculation from touching the position, leaving
                // its last figures in place.
                LogManager.Instance.Error("Profit calculation",
                    $"Failed to calculate profit/loss for position {position.Id}.",
                    ex);
            }
        }
        catch (Exception ex)
        {
            LogManager.Instance.Error("Profit calculation",
                $"Failed to calculate position profit/loss for position {position?.Id}.",
                ex);
        }
    }

    /// <summary>
    /// Calculates and updates the margin requirement for a position.
    /// </summary>
    /// <param name="position">Position to calculate margin for.</param>
    /// <param name="symbol">Symbol information.</param>
    /// <param name="parameters">Client symbol parameters.</param>
    /// <param name="referenceSymbol">Reference symbol information.</param>
    /// <param name="refSymbolParams">Reference symbol parameters.</param>
    public void CalculatePositionMargin(
        Position position,
        Symbol symbol,
        SymbolParameters parameters,
        Symbol referenceSymbol,
        SymbolParameters refSymbolParams)
    {
        try
        {
            if (symbol == null)
            {
                // Missing symbol or parameters leave UsedMargin unchanged rather than zero, so
                // stale margin stays counted in totals.
                LogManager.Instance.Warning("Margin calculation",
                    $"Symbol is null for position {position?.Id}. Cannot calculate margin.");
                return;
            }

            if (parameters == null)
            {
                LogManager.Instance.Warning("Margin calculation",
                    $"SymbolParameters is null for position {position?.Id} and symbol {symbol.Name}. Cannot calculate margin. This may happen due to network issues or incomplete data loading.");
                return;
            }

            // Unlike profit/loss, the reference prices default to zero here, not 1.0, when no
            // reference symbol is cached.
            var referenceBid = 0.0;
            var referenceAsk = 0.0;

            if (referenceSymbol != null)
            {
                referenceBid = referenceSymbol.Bid;
                referenceAsk = referenceSymbol.Ask;

                // Apply ask spread if parameters available
                if (refSymbolParams != null)
                    referenceAsk = _profitCalculator.CalculateAskWithSpread(
                        refSymbolParams.SpreadType,
                        refSymbolParams.SpreadValue,
                        referenceSymbol.Digits,
                        referenceSymbol.Bid,
                        referenceSymbol.Ask);
            }

            // Margin is computed from the open price, not the current one, so it does not move
            // with the market.
            position.UsedMargin = _marginCalculator.CalculateMargin(
                position.Side,
                position.Amount,
                parameters.InitialMarginType,
                parameters.InitialMarginReferenceSymbolCalculationType,
                parameters.InitialMargin,
                position.OpenPrice,
                symbol.ContractSize,
                referenceAsk,
                referenceBid);
        }
        catch (Exception ex)
        {
            LogManager.Instance.Error("Margin calculation",
                $"Failed to calculate margin for position {position?.Id}.",
                ex);
        }
    }

    /// <summary>
    /// Updates profit/loss for all positions for a given symbol based on current market prices.
    /// </summary>
    /// <param name="positions">Collection of positions.</param>
    /// <param name="symbolId">Symbol identifier.</param>
    /// <param name="bid">Current bid price.</param>
    /// <param name="ask">Current ask price.</param>
    public void UpdateAllPositions(IEnumerable<Position> positions, SymbolId symbolId, double bid, double ask)
    {
        // Symbol snapshot lives in the repository.
        var symbol = _symbolRepository.Get(symbolId);
        if (symbol == null)
            return;

        // Resolve client parameters and the reference symbol.
        var clientSymbolParams = _symbolParametersCache.Get(symbolId);
        // Reference parameters are looked up only when the reference symbol exists, so a missing
        // symbol gives null for both.
        var refSymbolInfo = _symbolRepository.Get(symbol.ReferenceSymbolId);
        var refClientSymbolParams = refSymbolInfo == null
            ? null
            : _symbolParametersCache.Get(symbol.ReferenceSymbolId);

        foreach (var position in positions)
        {
            // Positions on other symbols are skipped, so the caller may pass the whole account's
            // positions.
            if (position.SymbolId != symbolId)
                continue;

            // Use appropriate price based on position side
            var currentPrice = position.Side == EnSideType.Buy ? bid : ask;

            // Calculate profit/loss
            CalculatePositionProfitLoss(position!, currentPrice, symbol, clientSymbolParams, refSymbolInfo,
                refClientSymbolParams);
        }
    }

    /// <summary>
    /// Calculates total profit/loss and used margin for all positions.
    /// </summary>
    /// <param name="positions">Collection of positions.</param>
    /// <returns>Tuple of (total profit/loss, total used margin).</returns>
    public (double TotalProfitLoss, double TotalUsedMargin) CalculateAccountTotals(IEnumerable<Position> positions)
    {
        double totalProfitLoss = 0;
        double totalUsedMargin = 0;

        foreach (var position in positions)
        {
            totalProfitLoss += position.ProfitLoss;
            totalUsedMargin += position.UsedMargin;
        }

        // Sums are kept unrounded and rounded once at the end to two places with halves away from
        // zero, for example 12.345 becomes 12.35 and -12.345 becomes -12.35; rounding each
        // position first could drift by cents.
        return (Math.Round(totalProfitLoss, 2, MidpointRounding.AwayFromZero),
            Math.Round(totalUsedMargin, 2, MidpointRounding.AwayFromZero));
    }
}
