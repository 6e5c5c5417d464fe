using System.Buffers;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// Memory pool per array temporanei usati nei calcoli degli indicatori.
/// Evita allocazioni ripetute di double[] per ogni calcolo.
/// </summary>
public static class ChartMemoryPool
{
    /// <summary>
    /// All three pools are the process-wide shared instances, so arrays returned here can be rented
    /// by unrelated code elsewhere in the process.
    /// </summary>
    private static readonly ArrayPool<double> DoublePool = ArrayPool<double>.Shared;
    private static readonly ArrayPool<float> FloatPool = ArrayPool<float>.Shared;
    private static readonly ArrayPool<int> IntPool = ArrayPool<int>.Shared;

    /// <summary>
    /// Rent an array of doubles. MUST call return when done.
    /// </summary>
    public static double[] RentDoubles(int minLength) => DoublePool.Rent(minLength);

    /// <summary>
    /// Return a rented double array.
    /// </summary>
    public static void ReturnDoubles(double[] array, bool clearArray = false)
    {
        // A null array is ignored, so a caller can return in a finally block even when the rent
        // never happened.
        if (array != null)
            DoublePool.Return(array, clearArray);
    }

    /// <summary>
    /// Rent an array of floats.
    /// </summary>
    public static float[] RentFloats(int minLength) => FloatPool.Rent(minLength);

    /// <summary>
    /// Return a rented float array.
    /// </summary>
    public static void ReturnFloats(float[] array, bool clearArray = false)
    {
        if (array != null)
            FloatPool.Return(array, clearArray);
    }

    /// <summary>
    /// Rent an array of integers.
    /// </summary>
    public static int[] RentInts(int minLength) => IntPool.Rent(minLength);

    /// <summary>
    /// Return a rented int array.
    /// </summary>
    public static void ReturnInts(int[] array, bool clearArray = false)
    {
        if (array != null)
            IntPool.Return(array, clearArray);
    }

    /// <summary>
    /// Disposable pattern for safer array rental.
    /// Automatically returns array on dispose.
    /// </summary>
    public class RentedArray<T> : IDisposable where T : struct
    {
        private readonly ArrayPool<T> _pool;
        private T[]? _array;
        private readonly bool _clearOnReturn;

        /// <summary>
        /// Rent may hand back an array longer than minLength, so callers must bound loops by their
        /// own count, not by Length.
        /// </summary>
        internal RentedArray(ArrayPool<T> pool, int minLength, bool clearOnReturn = false)
        {
            _pool = pool;
            _array = pool.Rent(minLength);
            _clearOnReturn = clearOnReturn;
        }

        /// <summary>
        /// Reading Array after Dispose throws instead of exposing a buffer that another renter may
        /// already own.
        /// </summary>
        public T[] Array => _array ?? throw new ObjectDisposedException(nameof(RentedArray<T>));
        public int Length => Array.Length;

        public void Dispose()
        {
            // Setting the field to null after returning makes a second Dispose a no-op, so the
            // same array is never returned to the pool twice.
            if (_array != null)
            {
                _pool.Return(_array, _clearOnReturn);
                _array = null;
            }
        }
    }

    /// <summary>
    /// Rent with auto-return using statement.
    /// </summary>
    public static RentedArray<double> RentDoublesDisposable(int minLength, bool clearOnReturn = false)
        => new(DoublePool, minLength, clearOnReturn);

    /// <summary>
    /// Without clearOnReturn the array goes back holding old values, and the next renter may see
    /// stale numbers from a previous calculation.
    /// </summary>
    public static RentedArray<float> RentFloatsDisposable(int minLength, bool clearOnReturn = false)
        => new(FloatPool, minLength, clearOnReturn);

    public static RentedArray<int> RentIntsDisposable(int minLength, bool clearOnReturn = false)
        => new(IntPool, minLength, clearOnReturn);
}

/// <summary>
/// Example usage showing proper Rent/Return pattern for indicator calculations.
/// </summary>
public static class ChartMemoryPoolUsageExample
{
    /// <summary>
    /// Example of rental pattern for indicator calculation.
    /// </summary>
    public static void ExampleIndicatorCalculation(List<double> prices)
    {
        int length = prices.Count;

        // Rent arrays for temporary calculations
        using var fastArray = ChartMemoryPool.RentDoublesDisposable(length);
        // Both arrays are sized to prices.Count; with an empty list, Rent(0) still succeeds and
        // the loop does nothing.
        using var slowArray = ChartMemoryPool.RentDoublesDisposable(length);

        var fastEma = fastArray.Array;
        var slowEma = slowArray.Array;

        // The loop runs to length rather than fastEma.Length because the rented arrays can be
        // longer than requested.
        for (int i = 0; i < length; i++)
        {
            fastEma[i] = prices[i];
            slowEma[i] = prices[i] * 0.90;
        }

        // Arrays automatically returned to pool on dispose (end of using block)
    }
}
