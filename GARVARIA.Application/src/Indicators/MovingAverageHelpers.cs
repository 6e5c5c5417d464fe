/*
 * Holds static moving-average routines that fill a caller-owned buffer from a price array. The
 * SMA, EMA, SMMA and LWMA routines share one shape: values start at index begin, and a
 * prevCalculated of 0 means a fresh build. Any other prevCalculated means a resume from index
 * prevCalculated - 1, using the buffer value just before it. Each returns ratesTotal after
 * writing, or 0 without touching the buffer when the period is 1 or less or longer than the bars
 * after begin. CalculateMA chooses among them. ApplyShift moves a finished buffer sideways, and
 * ComputeEMA is a separate EMA that returns nullable values.
 */
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators
{
    /// <summary>
    /// Moving Average calculation helpers
    /// </summary>
    public static class MovingAverageHelpers
    {
        /// <summary>
        /// Simple Moving Average implementation
        /// </summary>
        public static int SimpleMAOnBuffer(int ratesTotal, int prevCalculated, int begin, int period, double[] price, double[] buffer)
        {
            // Guards the window. Example: ratesTotal 10 and begin 0 allow periods 2 to 10.
            if (period <= 1 || period > ratesTotal - begin)
                return 0;

            int start;
            if (prevCalculated == 0)
            {
                // On a fresh build, the first complete window ends at index start - 1, and every
                // earlier slot is zeroed.
                start = period + begin;
                for (int i = 0; i < start - 1; i++)
                    buffer[i] = 0.0;

                double firstValue = 0.0;
                for (int i = begin; i < start; i++)
                    firstValue += price[i];

                buffer[start - 1] = firstValue / period;
            }
            else
            {
                start = prevCalculated - 1;
            }

            for (int i = start; i < ratesTotal; i++)
            {
                // Rolling sum: the new price enters and the price that drops out of the window
                // leaves. Example with period 3 and prices 1,2,3,4: buffer[2] = 2, and buffer[3] =
                // 2 + (4 - 1)/3 = 3.
                buffer[i] = buffer[i - 1] + (price[i] - price[i - period]) / period;
            }

            return ratesTotal;
        }

        /// <summary>
        /// Exponential Moving Average implementation
        /// </summary>
        public static int ExponentialMAOnBuffer(int ratesTotal, int prevCalculated, int begin, int period, double[] price, double[] buffer)
        {
            if (period <= 1 || period > ratesTotal - begin)
                return 0;

            int start;
            // Smoothing factor. Example: period 3 gives 2/4 = 0.5, and period 19 gives 0.1.
            double sMul = 2.0 / (1.0 + period);

            if (prevCalculated == 0)
            {
                for (int i = 0; i < begin; i++)
                    buffer[i] = 0.0;

                start = period + begin;
                // Seeds from the first price instead of a simple average, so the warm-up bars
                // begin..start-1 all get values.
                buffer[begin] = price[begin];

                for (int i = begin + 1; i < start; i++)
                    buffer[i] = price[i] * sMul + buffer[i - 1] * (1.0 - sMul);
            }
            else
            {
                start = prevCalculated - 1;
            }

            for (int i = start; i < ratesTotal; i++)
            {
                // On a fresh build this continues straight from the warm-up. On a resume it needs
                // buffer[prevCalculated - 2] already filled by the caller.
                buffer[i] = price[i] * sMul + buffer[i - 1] * (1.0 - sMul);
            }

            return ratesTotal;
        }

        /// <summary>
        /// Smoothed Moving Average implementation
        /// </summary>
        public static int SmoothedMAOnBuffer(int ratesTotal, int prevCalculated, int begin, int period, double[] price, double[] buffer)
        {
            if (period <= 1 || period > ratesTotal - begin)
                return 0;

            int start;
            if (prevCalculated == 0)
            {
                start = period + begin;
                for (int i = 0; i < start - 1; i++)
                    buffer[i] = 0.0;

                double firstValue = 0.0;
                for (int i = begin; i < start; i++)
                    firstValue += price[i];

                buffer[start - 1] = firstValue / period;
            }
            else
            {
                start = prevCalculated - 1;
            }

            for (int i = start; i < ratesTotal; i++)
            {
                // Example with period 3: a previous value of 2 and a price of 5 give (2*2 + 5)/3 =
                // 3.
                buffer[i] = (buffer[i - 1] * (period - 1) + price[i]) / period;
            }

            return ratesTotal;
        }

        /// <summary>
        /// Linear Weighted Moving Average implementation
        /// </summary>
        public static int LinearWeightedMAOnBuffer(int ratesTotal, int prevCalculated, int begin, int period, double[] price, double[] buffer, ref int weightSum)
        {
            if (period <= 1 || period > ratesTotal - begin)
                return 0;

            int start;
            if (prevCalculated == 0)
            {
                start = period + begin;
                // Unlike SMA and SMMA, this zeroes slot start - 1 as well, which is then
                // overwritten just below.
                for (int i = 0; i < start; i++)
                    buffer[i] = 0.0;

                double sum = 0;
                // weightSum is period*(period+1)/2, for example 6 for period 3. It is only
                // computed on a fresh build, so a resume depends on the caller passing back the
                // earlier value.
                weightSum = 0;
                int weight = 1;
                for (int i = begin; i < start; i++, weight++)
                {
                    sum += weight * price[i];
                    weightSum += weight;
                }
                // The oldest price in the first window has weight 1 and the newest has weight
                // period.
                buffer[start - 1] = sum / weightSum;
            }
            else
            {
                start = prevCalculated - 1;
            }

            for (int i = start; i < ratesTotal; i++)
            {
                double sum = 0;
                for (int k = 0; k < period; k++)
                {
                    // Recomputes the whole window for each bar, giving the newest price (k = 0)
                    // weight period. This matches the weights of the seed window, so buffer[start
                    // - 1] and the later values use the same weighting.
                    sum += (period - k) * price[i - k];
                }
                buffer[i] = sum / weightSum;
            }

            return ratesTotal;
        }

        /// <summary>
        /// Main MA calculation dispatcher
        /// </summary>
        public static int CalculateMA(MAMethod method, int ratesTotal, int prevCalculated, int begin, int period, 
            double[] price, double[] buffer, ref int weightSum)
        {
            // Any MAMethod value not listed falls back to SMA. Only LWMA reads or changes
            // weightSum.
            return method switch
            {
                MAMethod.SMA => SimpleMAOnBuffer(ratesTotal, prevCalculated, begin, period, price, buffer),
                MAMethod.EMA => ExponentialMAOnBuffer(ratesTotal, prevCalculated, begin, period, price, buffer),
                MAMethod.SMMA => SmoothedMAOnBuffer(ratesTotal, prevCalculated, begin, period, price, buffer),
                MAMethod.LWMA => LinearWeightedMAOnBuffer(ratesTotal, prevCalculated, begin, period, price, buffer, ref weightSum),
                _ => SimpleMAOnBuffer(ratesTotal, prevCalculated, begin, period, price, buffer)
            };
        }

        /// <summary>
        /// EMA of the first length values, seeded with the simple average of the first period
        /// values; entries before index period - 1 stay null.
        /// </summary>
        public static double?[] ComputeEMA(double[] values, int length, int period)
        {
            var result = new double?[length];
            // Returns all nulls when the period does not fit. Unlike the buffer routines, a period
            // of 1 is allowed here and simply copies the values from index 0.
            if (period < 1 || period > length)
                return result;

            double sum = 0.0;
            for (int i = 0; i < period; i++)
                sum += values[i];
            result[period - 1] = sum / period;

            double sMul = 2.0 / (1.0 + period);
            // Example with period 3 and values 1,2,3,4: the seed result[2] is 2, sMul is 0.5, and
            // result[3] = 4*0.5 + 2*0.5 = 3.
            for (int i = period; i < length; i++)
                result[i] = values[i] * sMul + result[i - 1]!.Value * (1.0 - sMul);

            return result;
        }

        /// <summary>
        /// Apply horizontal shift to MA values
        /// </summary>
        public static void ApplyShift(double[] buffer, int shift, int count)
        {
            if (shift == 0) return;

            if (shift > 0)
            {
                // Forward shift (right)
                for (int i = count - 1; i >= shift; i--)
                {
                    // Copies from the end backwards, so each source slot is read before it is
                    // overwritten. Example with shift 2 and count 5: slots 4, 3 and 2 take slots
                    // 2, 1 and 0, and slots 0 and 1 become 0.
                    buffer[i] = buffer[i - shift];
                }
                for (int i = 0; i < shift; i++)
                {
                    buffer[i] = 0;
                }
            }
            else
            {
                // Backward shift (left)
                int absShift = Math.Abs(shift);
                for (int i = 0; i < count - absShift; i++)
                {
                    // Copies from the front forwards for the same reason. Example with shift -2
                    // and count 5: slots 0 to 2 take slots 2 to 4, and slots 3 and 4 become 0.
                    buffer[i] = buffer[i + absShift];
                }
                for (int i = count - absShift; i < count; i++)
                {
                    buffer[i] = 0;
                }
            }
        }
    }
}
