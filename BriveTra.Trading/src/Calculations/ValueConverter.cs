using System;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Trading.Calculations
{
    /// <summary>
    /// Internal helpers for exact decimal scaling and rounding shared across trading calculations.
    /// </summary>
    internal static class DecimalScale
    {
        /// <summary>
        /// Default rounding mode (<see cref="MidpointRounding.AwayFromZero"/>).
        /// </summary>
        internal const MidpointRounding Rounding = MidpointRounding.AwayFromZero;

        /// <summary>
        /// Returns 10 raised to <paramref name="digits"/> using a lookup table
        /// (negative exponents produce the reciprocal) instead of <c>Math.Pow</c>.
        /// </summary>
        /// <param name="digits">Exponent.</param>
        /// <returns>10 to the power of <paramref name="digits"/>.</returns>
        internal static double GetPowerOfTen(int digits)
        {
            // Negative exponents use the reciprocal, so -2 gives 1/100 = 0.01.
            if (digits < 0)
            {
                return 1.0 / GetPowerOfTen(-digits);
            }

            // Exponents 0 to 12 come straight from the table.
            if (digits < PowersOfTen.Length)
            {
                return PowersOfTen[digits];
            }

            // Above 10^12 the result is multiplied up by 10 from the last entry; for example 14
            // gives 10^12 × 10 × 10.
            double result = PowersOfTen[PowersOfTen.Length - 1];

            for (int i = PowersOfTen.Length; i <= digits; i++)
            {
                result *= 10;
            }

            return result;
        }

        /// <summary>
        /// Index i holds 10^i, and GetPowerOfTen depends on the last entry being 10^12 for its
        /// extension loop.
        /// </summary>
        private static readonly double[] PowersOfTen = new[]
        {
            1.0,
            10.0,
            100.0,
            1000.0,
            10000.0,
            100000.0,
            1000000.0,
            10000000.0,
            100000000.0,
            1000000000.0,
            10000000000.0,
            100000000000.0,
            1000000000000.0
        };
    }

    /// <summary>
    /// Unit conversions and normalization helpers for prices, volumes and percentages.
    /// </summary>
    /// <remarks>
    /// Normalization uses <see cref="MidpointRounding.AwayFromZero"/> through
    /// <see cref="DecimalScale.Rounding"/>.
    /// </remarks>
    public static class ValueConverter
    {
        /// <summary>
        /// Converts pips to a price difference using the symbol's <paramref name="digits"/>
        /// (<c>pips</c> × 10^-<paramref name="digits"/>).
        /// </summary>
        /// <param name="pips">Number of pips.</param>
        /// <param name="digits">Number of price decimal places.</param>
        /// <returns>Price difference corresponding to the given number of pips.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="digits"/> is negative.</exception>
        public static double ConvertPipsToPrice(int pips, int digits)
        {
            if (digits < 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid digits in ConvertPipsToPrice. Digits={digits}, Pips={pips}.");
                throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
            }

            // Exact scaling via lookup table (e.g. 2 digits -> 0.01).
            double divisor = DecimalScale.GetPowerOfTen(-digits);
            // For example 25 pips at 3 digits gives 25 × 0.001 = 0.025.
            return pips * divisor;
        }

        /// <summary>
        /// Converts a price difference to pips for the symbol's <paramref name="digits"/>
        /// (rounded to the nearest pip, midpoints away from zero).
        /// </summary>
        /// <param name="price">Price difference.</param>
        /// <param name="digits">Number of price decimal places.</param>
        /// <returns>Equivalent pips.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="digits"/> is negative.</exception>
        public static int ConvertPriceToPips(double price, int digits)
        {
            if (digits < 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid digits in ConvertPriceToPips. Digits={digits}, Price={price}.");
                throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
            }

            // Exact scaling via lookup table (e.g. 2 digits -> 100).
            double multiplier = DecimalScale.GetPowerOfTen(digits);
            // Rounding absorbs floating-point error before the cast, so 0.025 at 3 digits gives 25
            // and not 24.
            return (int)Math.Round(price * multiplier, 0, DecimalScale.Rounding);
        }

        /// <summary>
        /// Converts lots to raw volume units using the instrument's contract size.
        /// </summary>
        /// <param name="lots">Number of lots.</param>
        /// <param name="contractSize">Instrument contract size (units per lot).</param>
        /// <returns>Volume in units.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="contractSize"/> is not positive.</exception>
        public static double ConvertLotsToVolume(double lots, double contractSize)
        {
            if (contractSize <= 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid contract size in ConvertLotsToVolume. ContractSize={contractSize}, Lots={lots}.");
                throw new ArgumentOutOfRangeException(nameof(contractSize), "Contract size must be positive");
            }

            return lots * contractSize;
        }

        /// <summary>
        /// Converts volume units back to lots using the instrument's contract size.
        /// </summary>
        /// <param name="volume">Volume in units.</param>
        /// <param name="contractSize">Instrument contract size (units per lot).</param>
        /// <returns>Number of lots.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="contractSize"/> is not positive.</exception>
        public static double ConvertVolumeToLots(double volume, double contractSize)
        {
            if (contractSize <= 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid contract size in ConvertVolumeToLots. ContractSize={contractSize}, Volume={volume}.");
                throw new ArgumentOutOfRangeException(nameof(contractSize), "Contract size must be positive");
            }

            return volume / contractSize;
        }

        /// <summary>
        /// Normalizes a price to the instrument's number of digits using <see cref="MidpointRounding.AwayFromZero"/>.
        /// </summary>
        /// <param name="price">Price value.</param>
        /// <param name="digits">Number of decimal places.</param>
        /// <returns>Price rounded to <paramref name="digits"/> decimals.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="digits"/> is negative.</exception>
        public static double NormalizePrice(double price, int digits)
        {
            if (digits < 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid digits in NormalizePrice. Digits={digits}, Price={price}.");
                throw new ArgumentOutOfRangeException(nameof(digits), "Digits cannot be negative");
            }

            // Math.Round with a digits argument throws for values above 15, so only digits 0 to 15
            // are accepted here.
            return Math.Round(price, digits, DecimalScale.Rounding);
        }

        /// <summary>
        /// Normalizes a volume to the instrument's volume step using <see cref="MidpointRounding.AwayFromZero"/>.
        /// </summary>
        /// <param name="volume">Volume value.</param>
        /// <param name="volumeStep">Smallest allowed volume increment.</param>
        /// <returns>Volume aligned to the volume step.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="volumeStep"/> is not positive.</exception>
        public static double NormalizeVolume(double volume, double volumeStep)
        {
            if (volumeStep <= 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid volume step in NormalizeVolume. VolumeStep={volumeStep}, Volume={volume}.");
                throw new ArgumentOutOfRangeException(nameof(volumeStep), "Volume step must be positive");
            }

            // The result snaps to the nearest step, for example 0.237 with step 0.01 gives 24 ×
            // 0.01 ≈ 0.24; it may carry floating-point error.
            return Math.Round(volume / volumeStep, 0, DecimalScale.Rounding) * volumeStep;
        }

        /// <summary>
        /// Checks whether a volume is within the allowed range and aligned to the volume step.
        /// </summary>
        /// <param name="volume">Volume to validate.</param>
        /// <param name="minVolume">Minimum allowed volume.</param>
        /// <param name="maxVolume">Maximum allowed volume.</param>
        /// <param name="volumeStep">Smallest allowed volume increment.</param>
        /// <returns><see langword="true"/> when the volume is valid; otherwise <see langword="false"/>.</returns>
        public static bool IsValidVolume(double volume, double minVolume, double maxVolume, double volumeStep)
        {
            // The range check runs first, so an out-of-range volume returns false without logging
            // even when the step is invalid.
            if (volume < minVolume || volume > maxVolume)
            {
                return false;
            }

            if (volumeStep <= 0)
            {
                LogManager.Instance.Debug("ValueConverter", $"Invalid volume step in IsValidVolume. VolumeStep={volumeStep}, Volume={volume}, MinVolume={minVolume}, MaxVolume={maxVolume}.");
                return false;
            }

            // The tolerance of 1e-5 allows for floating-point error in the normalized value, so
            // exact equality is not required.
            return Math.Abs(NormalizeVolume(volume, volumeStep) - volume) < 0.00001;
        }

        /// <summary>
        /// Converts a value into a percentage of a total (0–100 scale).
        /// </summary>
        /// <param name="value">Value to express as percentage.</param>
        /// <param name="total">Total the percentage is relative to.</param>
        /// <returns>Percentage rounded to 2 decimals, or 0 when the total is zero.</returns>
        public static double CalculatePercentage(double value, double total)
        {
            // A zero total returns 0 instead of dividing by zero; a negative total is still
            // divided.
            if (total == 0)
            {
                return 0;
            }

            return Math.Round((value / total) * 100, 2, DecimalScale.Rounding);
        }

        /// <summary>
        /// Converts a percentage (0–100 scale) into the actual value relative to a total.
        /// </summary>
        /// <param name="percentage">Percentage on a 0–100 scale.</param>
        /// <param name="total">Total the percentage is relative to.</param>
        /// <returns>Value rounded to 2 decimals.</returns>
        public static double CalculateValueFromPercentage(double percentage, double total)
        {
            // For example 25% of 200 gives 50.00; no range check is made, so percentages above 100
            // scale proportionally.
            return Math.Round((percentage / 100) * total, 2, DecimalScale.Rounding);
        }
    }
}
