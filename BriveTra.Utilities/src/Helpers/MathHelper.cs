namespace BriveTra.Utilities.Helpers
{
    /// <summary>
    /// Provides common mathematical helper operations for trading and analytics.
    /// </summary>
    public static class MathHelper
    {
        /// <summary>
        /// Rounds a value away from zero.
        /// </summary>
        /// <param name="value">Value to round.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Rounded value.</returns>
        public static double RoundAwayFromZero(double value, int digits)
        {
            // Any remainder, not only a midpoint, moves the result away from zero: 1.231 at 2
            // digits gives 1.24, and -1.231 gives -1.24. Binary noise is dropped first (1.1 x 10^5
            // gives 110000.00000000001), so a value already on the digits is kept.
            double power = Math.Pow(10, digits);
            double shifted = Math.Round(value * power, 6);
            return shifted >= 0 ? Math.Ceiling(shifted) / power : Math.Floor(shifted) / power;
        }

        /// <summary>
        /// Rounds a value toward zero.
        /// </summary>
        /// <param name="value">Value to round.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Rounded value.</returns>
        public static double RoundToZero(double value, int digits)
        {
            // Drops the remainder: 1.239 at 2 digits gives 1.23, and -1.239 gives -1.23. Binary
            // noise is dropped first (1.15 x 100 gives 114.99999999999999), so 1.15 stays 1.15.
            double power = Math.Pow(10, digits);
            double shifted = Math.Round(value * power, 6);
            return shifted >= 0 ? Math.Floor(shifted) / power : Math.Ceiling(shifted) / power;
        }

        /// <summary>
        /// Rounds a value using standard midpoint-away-from-zero behavior.
        /// </summary>
        /// <param name="value">Value to round.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Rounded value.</returns>
        public static double RoundToDigits(double value, int digits)
        {
            // Only exact midpoints go away from zero: 2.5 at 0 digits gives 3 and -2.5 gives -3.
            // Decimal-looking midpoints may not be exact in binary.
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Calculates the numeric value of one pip for the given number of decimal digits.
        /// </summary>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Pip value for the requested precision.</returns>
        public static double CalculatePipValue(int digits)
        {
            // 5 digits gives 0.00001.
            return Math.Pow(10, -digits);
        }

        /// <summary>
        /// Converts a numeric value to pips using the specified number of decimal digits.
        /// </summary>
        /// <param name="value">Numeric value to convert.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Pip representation of the value.</returns>
        public static double ConvertToPips(double value, int digits)
        {
            return value * Math.Pow(10, digits);
        }

        /// <summary>
        /// Converts a pip amount to a numeric value using the specified number of decimal digits.
        /// </summary>
        /// <param name="pips">Pip amount to convert.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Converted value.</returns>
        public static double ConvertFromPips(double pips, int digits)
        {
            return pips * Math.Pow(10, -digits);
        }

        /// <summary>
        /// Calculates percentage value from a total amount.
        /// </summary>
        /// <param name="value">Current value.</param>
        /// <param name="total">Reference total value.</param>
        /// <returns>Percentage value rounded to two decimals.</returns>
        public static double CalculatePercentage(double value, double total)
        {
            if (total == 0)
                return 0;
            // 25 of 200 gives 12.5. A zero total returns 0.
            return Math.Round((value / total) * 100, 2);
        }

        /// <summary>
        /// Calculates percentage change between an old and new value.
        /// </summary>
        /// <param name="oldValue">Original value.</param>
        /// <param name="newValue">Updated value.</param>
        /// <returns>Percentage change rounded to two decimals.</returns>
        public static double CalculatePercentageChange(double oldValue, double newValue)
        {
            if (oldValue == 0)
                return 0;
            // The result takes the sign of the old value as computed: 50 to 60 gives 20, while -50
            // to -40 gives -20. A zero old value returns 0.
            return Math.Round(((newValue - oldValue) / oldValue) * 100, 2);
        }

        /// <summary>
        /// Performs division safely and returns a default when divisor is zero.
        /// </summary>
        /// <param name="numerator">Dividend value.</param>
        /// <param name="denominator">Divisor value.</param>
        /// <param name="defaultValue">Value returned when divisor is zero.</param>
        /// <returns>Division result or default value.</returns>
        public static double SafeDivide(double numerator, double denominator, double defaultValue = 0)
        {
            // Only an exact zero divisor takes the default.
            return denominator != 0 ? numerator / denominator : defaultValue;
        }

        /// <summary>
        /// Clamps a value between a minimum and maximum bound.
        /// </summary>
        /// <param name="value">Value to clamp.</param>
        /// <param name="min">Minimum bound.</param>
        /// <param name="max">Maximum bound.</param>
        /// <returns>Clamped value.</returns>
        public static double Clamp(double value, double min, double max)
        {
            // The minimum is tested first, so with min above max a value below min returns min and
            // any other value returns max.
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Determines whether a value is within an inclusive range.
        /// </summary>
        /// <param name="value">Value to check.</param>
        /// <param name="min">Range minimum.</param>
        /// <param name="max">Range maximum.</param>
        /// <returns><see langword="true"/> when value is in range.</returns>
        public static bool IsInRange(double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// Determines whether a value is greater than zero.
        /// </summary>
        /// <param name="value">Value to evaluate.</param>
        /// <returns><see langword="true"/> when value is positive.</returns>
        public static bool IsPositive(double value)
        {
            return value > 0;
        }

        /// <summary>
        /// Determines whether a value is less than zero.
        /// </summary>
        /// <param name="value">Value to evaluate.</param>
        /// <returns><see langword="true"/> when value is negative.</returns>
        public static bool IsNegative(double value)
        {
            return value < 0;
        }

        /// <summary>
        /// Determines whether a value is equal to zero within a tolerance.
        /// </summary>
        /// <param name="value">Value to evaluate.</param>
        /// <param name="tolerance">Allowed absolute deviation from zero.</param>
        /// <returns><see langword="true"/> when value is near zero.</returns>
        public static bool IsZero(double value, double tolerance = 1e-8)
        {
            // The bound is strict and absolute: a magnitude equal to the tolerance is not zero.
            return Math.Abs(value) < tolerance;
        }

        /// <summary>
        /// Determines whether two values are equal within a tolerance.
        /// </summary>
        /// <param name="value1">First value.</param>
        /// <param name="value2">Second value.</param>
        /// <param name="tolerance">Allowed absolute deviation between values.</param>
        /// <returns><see langword="true"/> when values are within tolerance.</returns>
        public static bool AreEqual(double value1, double value2, double tolerance = 1e-8)
        {
            // The tolerance is absolute. From around 1e8 upward it falls below the spacing between
            // adjacent doubles, so the test becomes exact equality.
            return Math.Abs(value1 - value2) < tolerance;
        }

        /// <summary>
        /// Calculates the average of one or more numeric values.
        /// </summary>
        /// <param name="values">Input values.</param>
        /// <returns>Arithmetic mean.</returns>
        public static double CalculateAverage(params double[] values)
        {
            // Null or empty returns 0, indistinguishable from a real average of 0; Min and Max
            // throw instead.
            if (values == null || values.Length == 0)
                return 0;

            return values.Average();
        }

        /// <summary>
        /// Calculates the weighted average for paired values and weight arrays.
        /// </summary>
        /// <param name="values">Source values.</param>
        /// <param name="weights">Weight values aligned with the source values.</param>
        /// <returns>Weighted average.</returns>
        public static double CalculateWeightedAverage(double[] values, double[] weights)
        {
            // Null, empty or mismatched arrays return 0 rather than throwing. Values {10, 20} with
            // weights {1, 3} give 70 / 4 = 17.5.
            if (values == null || weights == null || values.Length == 0 || values.Length != weights.Length)
                return 0;

            double totalWeight = weights.Sum();
            // Weights summing to zero, including mixed signs that cancel, return 0.
            if (totalWeight == 0)
                return 0;

            double weightedSum = 0;
            for (int i = 0; i < values.Length; i++) {
                weightedSum += values[i] * weights[i];
            }

            return weightedSum / totalWeight;
        }

        /// <summary>
        /// Calculates the population standard deviation for the provided values.
        /// </summary>
        /// <param name="values">Input values.</param>
        /// <returns>Population standard deviation.</returns>
        public static double CalculateStandardDeviation(double[] values)
        {
            if (values == null || values.Length == 0)
                return 0;

            double average = values.Average();
            double sumOfSquaresDiff = values.Sum(v => (v - average) * (v - average));
            // Population form, dividing by n rather than n - 1: {2, 4, 4, 4, 5, 5, 7, 9} has mean
            // 5 and deviation 2.
            return Math.Sqrt(sumOfSquaresDiff / values.Length);
        }

        /// <summary>
        /// Calculates the population variance for the provided values.
        /// </summary>
        /// <param name="values">Input values.</param>
        /// <returns>Population variance.</returns>
        public static double CalculateVariance(double[] values)
        {
            if (values == null || values.Length == 0)
                return 0;

            double average = values.Average();
            // Same population form; the example set above gives 4.
            return values.Sum(v => (v - average) * (v - average)) / values.Length;
        }

        /// <summary>
        /// Returns the minimum value from the provided numeric values.
        /// </summary>
        /// <param name="values">Input values.</param>
        /// <returns>Minimum value.</returns>
        public static double Min(params double[] values)
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("Values array cannot be null or empty");

            return values.Min();
        }

        /// <summary>
        /// Returns the maximum value from the provided numeric values.
        /// </summary>
        /// <param name="values">Input values.</param>
        /// <returns>Maximum value.</returns>
        public static double Max(params double[] values)
        {
            if (values == null || values.Length == 0)
                throw new ArgumentException("Values array cannot be null or empty");

            return values.Max();
        }

        /// <summary>
        /// Returns the absolute value of a number.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>Absolute value.</returns>
        public static double Abs(double value)
        {
            return Math.Abs(value);
        }

        /// <summary>
        /// Returns the sign of a number.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>-1, 0, or 1 depending on the sign.</returns>
        public static int Sign(double value)
        {
            return Math.Sign(value);
        }

        /// <summary>
        /// Rounds a number down to the nearest integer.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>Floor result.</returns>
        public static double Floor(double value)
        {
            return Math.Floor(value);
        }

        /// <summary>
        /// Rounds a number up to the nearest integer.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>Ceiling result.</returns>
        public static double Ceiling(double value)
        {
            return Math.Ceiling(value);
        }

        /// <summary>
        /// Truncates a number toward zero.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>Truncated value.</returns>
        public static double Truncate(double value)
        {
            return Math.Truncate(value);
        }

        /// <summary>
        /// Raises a number to the specified power.
        /// </summary>
        /// <param name="baseValue">Base value.</param>
        /// <param name="exponent">Exponent value.</param>
        /// <returns>Power result.</returns>
        public static double Power(double baseValue, int exponent)
        {
            return Math.Pow(baseValue, exponent);
        }

        /// <summary>
        /// Calculates the square root of a non-negative value.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <returns>Square root result.</returns>
        /// <exception cref="ArgumentException">Thrown when input value is negative.</exception>
        public static double SquareRoot(double value)
        {
            if (value < 0)
                throw new ArgumentException("Cannot calculate square root of negative number");

            return Math.Sqrt(value);
        }

        /// <summary>
        /// Normalizes a volume value to a valid volume step multiple.
        /// </summary>
        /// <param name="volume">Volume to normalize.</param>
        /// <param name="volumeStep">Allowed volume step.</param>
        /// <returns>Normalized volume.</returns>
        public static double NormalizeVolume(double volume, double volumeStep)
        {
            // A zero step returns the volume unchanged.
            if (volumeStep == 0)
                return volume;

            // Math.Round defaults to round-half-to-even, so with step 0.5 both 0.75 and 1.25
            // normalize to 1.0. Multiplying back can leave binary error, as 3 * 0.1 gives
            // 0.30000000000000004. The result is not clamped to any volume limit.
            return Math.Round(volume / volumeStep) * volumeStep;
        }

        /// <summary>
        /// Normalizes a price value to the specified number of decimal digits.
        /// </summary>
        /// <param name="price">Price value to normalize.</param>
        /// <param name="digits">Number of decimal digits.</param>
        /// <returns>Normalized price value.</returns>
        public static double NormalizePrice(double price, int digits)
        {
            // Any excess beyond the digits moves the price away from zero: 1.234561 at 5 digits
            // gives 1.23457.
            return RoundAwayFromZero(price, digits);
        }
    }
}
