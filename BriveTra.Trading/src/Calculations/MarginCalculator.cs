using System;
using System.Collections.Generic;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Trading.Calculations
{
    /// <summary>
    /// Calculates collateral requirements and account health levels for open positions.
    /// </summary>
    public sealed class MarginCalculator : IMarginCalculator
    {
        /// <inheritdoc />
        public double CalculateMargin(EnSideType side, double amount, EnInitialMarginType type, EnReferenceSymbolCalculationType symbolCalculationType, double initialMargin, double priceOpen, double contractSize, double refAskWithSpread, double refBidWithSpread)
        {
            // A zero or negative amount needs no collateral, and it returns 0 before the inputs
            // are validated.
            if (amount <= 0)
            {
                return 0;
            }

            // A zero contract size or open price would give a margin of 0 in percentage mode, so
            // both are rejected instead; the exception names contractSize whichever input failed.
            if (contractSize <= 0 || priceOpen <= 0 || initialMargin < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(contractSize), "Invalid inputs for margin calculation.");
            }

            // When either conversion reference is zero/negative, fall back to a unit
            // conversion rate instead of throwing.
            double conversionRate = 1.0;

            // Buy converts at the reference ask and Sell at the bid; if either quote is missing,
            // the rate stays 1.0, which means no conversion.
            if (refAskWithSpread > 0 && refBidWithSpread > 0)
            {
                conversionRate = side == EnSideType.Buy ? refAskWithSpread : refBidWithSpread;
            }

            // A rate reaching this point is either 1.0 or a positive quote, so this check cannot
            // fire.
            if (conversionRate <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(conversionRate), "Conversion rate must be positive.");
            }

            // Value mode gives initialMargin per lot; otherwise it is a percent of notional. For
            // example 1% × 1.10 × 100000 × 2 lots = 2200.
            double margin = type == EnInitialMarginType.Value
                ? initialMargin * amount
                : (initialMargin / 100.0) * priceOpen * contractSize * amount;

            // Convert based on calculation type.
            margin = symbolCalculationType == EnReferenceSymbolCalculationType.Multiplication
                ? margin * conversionRate
                : margin / conversionRate;

            return Math.Round(margin, 2, DecimalScale.Rounding);
        }

        /// <inheritdoc />
        public double CalculateMarginLevel(double equity, double usedMargin)
        {
            // No used margin means no open exposure, so the level is 0 instead of an infinite
            // value from dividing by zero.
            if (usedMargin <= 0)
            {
                return 0;
            }

            // The level is a percentage; for example equity 1500 over used margin 1000 gives 150.
            var level = Math.Round((equity / usedMargin) * 100, 2, DecimalScale.Rounding);
            // With margin in use, a level of zero or below stays negative so it is not read as no exposure.
            return level > 0 ? level : Math.Min(level, -double.Epsilon);
        }

        /// <inheritdoc />
        public double CalculateFreeMargin(double equity, double usedMargin)
        {
            return Math.Round(equity - usedMargin, 2, DecimalScale.Rounding);
        }

        /// <inheritdoc />
        public bool IsStopOut(double marginLevel, double stopOutLevel)
        {
            // A zero or negative threshold means stop-out is not configured, so it never triggers.
            // A margin level of exactly 0 means no open exposure, so it never triggers either.
            if (stopOutLevel <= 0 || marginLevel == 0)
            {
                return false;
            }

            // Reaching the threshold exactly also triggers a stop-out.
            return marginLevel <= stopOutLevel;
        }

        /// <inheritdoc />
        public bool IsMarginCall(double marginLevel, double marginCallLevel)
        {
            // A zero or negative threshold disables the margin call, in the same way as stop-out,
            // and a margin level of exactly 0 (no open exposure) never triggers it.
            if (marginCallLevel <= 0 || marginLevel == 0)
            {
                return false;
            }

            return marginLevel <= marginCallLevel;
        }
    }

    /// <summary>
    /// Aggregates per-position figures into account-level equity, margin and margin level,
    /// and evaluates margin-call / stop-out thresholds.
    /// </summary>
    /// <remarks>
    /// Uses <see cref="DecimalScale.Rounding"/> (<see cref="MidpointRounding.AwayFromZero"/>)
    /// consistently for rounding.
    /// </remarks>
    public sealed class MarginLevelCalculator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MarginLevelCalculator"/> class.
        /// </summary>
        /// <param name="marginCalculator">Underlying margin calculator (free margin, margin level).</param>
        /// <exception cref="ArgumentNullException"><paramref name="marginCalculator"/> is <see langword="null"/>.</exception>
        public MarginLevelCalculator(IMarginCalculator marginCalculator)
        {
            _marginCalculator = marginCalculator ?? throw new ArgumentNullException(nameof(marginCalculator));
        }

        /// <summary>
        /// Computes account equity as balance plus aggregated profit/loss.
        /// </summary>
        /// <param name="balance">Account balance.</param>
        /// <param name="totalProfitLoss">Aggregated open profit/loss.</param>
        /// <returns>Equity rounded to 2 decimals (<see cref="DecimalScale.Rounding"/>).</returns>
        public double CalculateEquity(double balance, double totalProfitLoss)
        {
            return Math.Round(balance + totalProfitLoss, 2, DecimalScale.Rounding);
        }

        /// <summary>
        /// Computes total used margin by summing per-position margins.
        /// </summary>
        /// <param name="positionMargins">Individual position margins.</param>
        /// <returns>Total used margin rounded to 2 decimals (<see cref="DecimalScale.Rounding"/>), or 0 if the collection is null or empty.</returns>
        public double CalculateTotalUsedMargin(IEnumerable<double> positionMargins)
        {
            if (positionMargins == null)
            {
                return 0;
            }

            double total = 0;

            foreach (double margin in positionMargins)
            {
                total += margin;
            }

            return Math.Round(total, 2, DecimalScale.Rounding);
        }

        /// <summary>
        /// Computes total profit/loss by summing per-position profits.
        /// </summary>
        /// <param name="positionProfits">Individual position profits.</param>
        /// <returns>Total profit/loss rounded to 2 decimals (<see cref="DecimalScale.Rounding"/>), or 0 if the collection is null or empty.</returns>
        public double CalculateTotalProfitLoss(IEnumerable<double> positionProfits)
        {
            if (positionProfits == null)
            {
                return 0;
            }

            double total = 0;

            foreach (double profit in positionProfits)
            {
                total += profit;
            }

            return Math.Round(total, 2, DecimalScale.Rounding);
        }

        /// <summary>
        /// Computes account metrics (equity, free margin, margin level) from balance and aggregates.
        /// </summary>
        /// <param name="balance">Account balance.</param>
        /// <param name="totalProfitLoss">Aggregated open profit/loss.</param>
        /// <param name="totalUsedMargin">Aggregated used margin.</param>
        /// <returns>Tuple of equity, free margin and margin level (all rounded to 2 decimals).</returns>
        public (double Equity, double FreeMargin, double MarginLevel) CalculateAccountMetrics(double balance, double totalProfitLoss, double totalUsedMargin)
        {
            // Free margin and margin level are both derived from the equity after it is rounded to
            // 2 decimals.
            double equity = CalculateEquity(balance, totalProfitLoss);
            double freeMargin = _marginCalculator.CalculateFreeMargin(equity, totalUsedMargin);
            double marginLevel = _marginCalculator.CalculateMarginLevel(equity, totalUsedMargin);

            return (equity, freeMargin, marginLevel);
        }

        /// <summary>
        /// Determines whether a margin-call notification should be triggered for the given margin level.
        /// </summary>
        /// <param name="marginLevel">Current margin level percentage.</param>
        /// <param name="marginCallLevel">Configured margin-call threshold percentage.</param>
        /// <returns><see langword="true"/> if a margin call should be triggered; otherwise <see langword="false"/>.</returns>
        public bool ShouldTriggerMarginCall(double marginLevel, double marginCallLevel)
        {
            return _marginCalculator.IsMarginCall(marginLevel, marginCallLevel);
        }

        /// <summary>
        /// Determines whether a stop-out should be triggered for the given margin level.
        /// </summary>
        /// <param name="marginLevel">Current margin level percentage.</param>
        /// <param name="stopOutLevel">Configured stop-out threshold percentage.</param>
        /// <returns><see langword="true"/> if a stop-out should be triggered; otherwise <see langword="false"/>.</returns>
        public bool ShouldTriggerStopOut(double marginLevel, double stopOutLevel)
        {
            return _marginCalculator.IsStopOut(marginLevel, stopOutLevel);
        }

        private readonly IMarginCalculator _marginCalculator;
    }
}
