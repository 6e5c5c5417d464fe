/*
 * Declares the profit calculations: the profit or loss of a position from its open and close
 * prices with commission and swap, the commission charged on closing, and the Ask price after a
 * spread is applied.
 */
using BriveTra.Core.Enums;

namespace BriveTra.Core.Interfaces.Calculations
{
    /// <summary>
    /// Interface for profit calculation service.
    /// </summary>
    public interface IProfitCalculator
    {
        double CalculateProfitLoss(
            EnSideType side,
            double openPrice,
            double closePrice,
            double amount,
            double contractSize,
            double commission,
            double swap,
            EnCalculationType calculationType,
            EnReferenceSymbolCalculationType referenceSymbolCalculationType,
            double referenceSymbolBid,
            double referenceSymbolAsk);

        double CalculateCloseCommission(
            EnCommissionType commissionType,
            double commissionValue,
            double contractSize,
            double amount,
            double closePrice,
            double referencePrice,
            EnReferenceSymbolCalculationType referenceSymbolCalculationType);

        /// <summary>
        /// Spread and digits arrive as integers next to double prices; per the EnSpreadType
        /// descriptions, the spread is turned into points before it is added to or subtracted from
        /// the raw Ask.
        /// </summary>
        double CalculateAskWithSpread(
            EnSpreadType spreadType,
            int spread,
            int digits,
            double bidPrice,
            double askPrice);
    }
}
