/*
 * Declares a key-based cache of typed values with optional expiry, plus lookups, existence checks,
 * removal and full clearing.
 */
namespace BriveTra.Core.Interfaces.Caching
{
    /// <summary>
    /// Generic cache manager interface for caching services.
    /// </summary>
    public interface ICacheManager
    {
        void Set<T>(
            string key,
            T value,
            System.TimeSpan? expiration = null);

        T Get<T>(string key);

        bool Exists(string key);

        bool Remove(string key);

        void Clear();

        /// <summary>
        /// GetOrAdd takes a factory delegate rather than a ready value.
        /// </summary>
        T GetOrAdd<T>(
            string key,
            System.Func<T> factory,
            System.TimeSpan? expiration = null);
    }
}
