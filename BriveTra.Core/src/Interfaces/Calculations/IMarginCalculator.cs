/*
 * Declares the margin figures for a trading account. These are the margin one position ties up,
 * the margin level and free margin derived from equity and used margin, and two threshold checks
 * against stop-out and margin-call levels.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Calculations
{
    /// <summary>
    /// Interface for margin calculation service.
    /// </summary>
    public interface IMarginCalculator
    {
        double CalculateMargin(
            EnSideType side,
            double amount,
            EnInitialMarginType type,
            EnReferenceSymbolCalculationType symbolCalculationType,
            double initialMargin,
            double priceOpen,
            double contractSize,
            double refAskWithSpread,
            double refBidWithSpread);

        double CalculateMarginLevel(double equity, double usedMargin);

        double CalculateFreeMargin(double equity, double usedMargin);

        /// <summary>
        /// Both checks take an already computed margin level, not equity.
        /// </summary>
        bool IsStopOut(double marginLevel, double stopOutLevel);

        bool IsMarginCall(double marginLevel, double marginCallLevel);
    }
}
