using System;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;

namespace BriveTra.Trading.Calculations
{
    /// <summary>
    /// Calculates open profit/loss, close commission and ask-with-spread prices.
    /// </summary>
    public sealed class ProfitCalculator : IProfitCalculator
    {
        /// <inheritdoc />
        public double CalculateProfitLoss(EnSideType side, double openPrice, double closePrice, double amount, double contractSize, double commission, double swap, EnCalculationType calculationType, EnReferenceSymbolCalculationType referenceSymbolCalculationType, double referenceSymbolBid, double referenceSymbolAsk)
        {
            // Any missing or non-positive input gives 0 P/L, and commission and swap are then not
            // applied either.
            if (amount <= 0 || contractSize <= 0 || openPrice <= 0 || closePrice <= 0)
            {
                return 0;
            }

            // A Buy is valued at the reference bid and a Sell at the reference ask, which are the
            // prices the position would close at.
            double referencePrice = side == EnSideType.Buy ? referenceSymbolBid : referenceSymbolAsk;

            if (referencePrice <= 0)
            {
                return 0;
            }

            // Conversion rate depends on how the reference instrument maps into the account currency.
            double conversionRate = referenceSymbolCalculationType switch
            {
                EnReferenceSymbolCalculationType.Division => 1.0 / referencePrice,
                EnReferenceSymbolCalculationType.Multiplication => referencePrice,
                _ => throw new ArgumentOutOfRangeException(nameof(referenceSymbolCalculationType), "Invalid reference symbol calculation type.")
            };

            // Price movement depends on whether the position is long or short and how the price is quoted.
            double difference = calculationType switch
            {
                EnCalculationType.Direct => side == EnSideType.Buy ? closePrice - openPrice : openPrice - closePrice,

                EnCalculationType.Indirect => side == EnSideType.Buy
                    ? (1.0 / openPrice) - (1.0 / closePrice)
                    : (1.0 / closePrice) - (1.0 / openPrice),

                _ => throw new ArgumentOutOfRangeException(nameof(calculationType), "Invalid calculation type.")
            };

            // Commission is subtracted and swap is added, so a negative swap reduces the profit.
            double profitLoss = (amount * contractSize * difference * conversionRate) - commission + swap;
            return Math.Round(profitLoss, 2, DecimalScale.Rounding);
        }

        /// <inheritdoc />
        public double CalculateCloseCommission(EnCommissionType commissionType, double commissionValue, double contractSize, double amount, double closePrice, double referencePrice, EnReferenceSymbolCalculationType referenceSymbolCalculationType)
        {
            // Invalid inputs give no commission, matching the zero P/L guard, instead of throwing.
            if (amount <= 0 || contractSize <= 0 || closePrice <= 0)
            {
                return 0;
            }

            // Commission is computed on the closing notional (lots × contract size ×
            // close price), not on the opening one.
            return commissionType switch
            {
                EnCommissionType.NoCommission => 0,
                EnCommissionType.PercentOfTurnover => amount * contractSize * closePrice * commissionValue * 0.01 * ReferenceSymbolCalculation(referenceSymbolCalculationType, referencePrice),
                EnCommissionType.PerLot => amount * commissionValue,
                EnCommissionType.PerTrade => commissionValue,
                _ => 0
            };
        }

        /// <inheritdoc />
        public double CalculateAskWithSpread(EnSpreadType spreadType, int spread, int digits, double bidPrice, double askPrice)
        {
            // Point size is derived from the symbol's own digits (spread × 10^-digits); see DecimalScale.
            double point = spread * DecimalScale.GetPowerOfTen(-digits);

            // Unknown spread types fall back to bid plus the spread, as Fixed does.
            double quote = spreadType switch
            {
                EnSpreadType.Fixed => bidPrice + point,
                EnSpreadType.SourcePlus => askPrice + point,
                EnSpreadType.SourceMinus => askPrice - point,
                _ => bidPrice + point
            };

            // Directional rounding (away from zero) to the symbol's precision.
            return RoundAwayFromZero(quote, digits);
        }

        /// <summary>
        /// Rounds <paramref name="value"/> to <paramref name="digits"/> decimals
        /// away from zero.
        /// </summary>
        private static double RoundAwayFromZero(double value, int digits)
        {
            double power = DecimalScale.GetPowerOfTen(digits);
            // Binary noise is dropped first (1.0999 x 10^5 gives 109990.00000000001), so a quote
            // already on the symbol's precision is not pushed one point further.
            double scaled = Math.Round(value * power, 6);

            // Ceiling for positive and Floor for negative values push the result away from zero,
            // so a quote never rounds inward.
            double rounded = scaled >= 0 ? Math.Ceiling(scaled) : Math.Floor(scaled);
            return rounded / power;
        }

        /// <summary>
        /// Rounds <paramref name="value"/> to <paramref name="digits"/> decimals
        /// toward zero.
        /// </summary>
        private static double RoundToZero(double value, int digits)
        {
            double power = DecimalScale.GetPowerOfTen(digits);
            // Binary noise is dropped first, as in RoundAwayFromZero, so a value already on the
            // precision is not pulled one point inward.
            double scaled = Math.Round(value * power, 6);

            double rounded = scaled >= 0 ? Math.Floor(scaled) : Math.Ceiling(scaled);
            return rounded / power;
        }

        /// <summary>
        /// Applies the reference-symbol conversion factor to <paramref name="price"/>.
        /// </summary>
        private static double ReferenceSymbolCalculation(EnReferenceSymbolCalculationType referenceSymbolCalculationType, double price)
        {
            if (referenceSymbolCalculationType == EnReferenceSymbolCalculationType.Multiplication)
            {
                return price;
            }

            // A zero reference price gives a factor of 0, so a percentage commission becomes 0
            // instead of infinite.
            return price == 0 ? 0 : 1.0 / price;
        }
    }
}
