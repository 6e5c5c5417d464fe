namespace BriveTra.Infrastructure.Caching;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BriveTra.Core.Interfaces.Caching;

/// <summary>
/// In-memory implementation of ICacheManager using ConcurrentDictionary
/// </summary>
public sealed class MemoryCacheManager : ICacheManager, IDisposable
{
    /// <summary>
    /// Lazy creates the single instance on first access, and the 5 minute cleanup timer starts with
    /// it.
    /// </summary>
    private static readonly Lazy<MemoryCacheManager> _instance = new(() => new MemoryCacheManager());
    private readonly ConcurrentDictionary<string, CacheItem> _cache;
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// Lock objects are never removed, so one stays in memory for every distinct key ever passed to
    /// GetOrAdd.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _keyLocks; // Per-key locks for GetOrAdd
    private bool _disposed;

    private MemoryCacheManager()
    {
        _cache = new ConcurrentDictionary<string, CacheItem>();
        _keyLocks = new ConcurrentDictionary<string, object>();

        // Cleanup timer runs every 5 minutes to remove expired items
        _cleanupTimer = new Timer(
            CleanupExpiredItems,
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5)
        );
    }

    /// <summary>
    /// Singleton instance of MemoryCacheManager
    /// </summary>
    public static MemoryCacheManager Instance => _instance.Value;

    /// <summary>
    /// Gets the number of items currently in the cache (for debugging)
    /// </summary>
    public int Count => _cache.Count;

    /// <inheritdoc />
    public void Set<T>(string key, T value, TimeSpan? expiration = null)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        // Blank keys are rejected on writes, but reads treat them as misses instead of throwing.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentNullException(nameof(key));

        var item = new CacheItem
        {
            Value = value,
            ExpiresAt = expiration.HasValue
                ? DateTime.UtcNow.Add(expiration.Value)
                : null
        };

        // A null expiration here means the item never expires; this manager has no default
        // lifetime.
        _cache[key] = item;
    }

    /// <inheritdoc />
    public T? Get<T>(string key)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        if (string.IsNullOrWhiteSpace(key))
            return default;

        if (!_cache.TryGetValue(key, out var item))
            return default;

        // Check if item has expired
        if (item.ExpiresAt.HasValue && item.ExpiresAt.Value < DateTime.UtcNow)
        {
            // Remove expired item
            _cache.TryRemove(key, out _);
            return default;
        }

        // Try to cast to T
        if (item.Value is T typedValue)
            return typedValue;

        // Type mismatch
        return default;
    }

    /// <inheritdoc />
    public bool Exists(string key)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        if (string.IsNullOrWhiteSpace(key))
            return false;

        if (!_cache.TryGetValue(key, out var item))
            return false;

        // Check if item has expired
        if (item.ExpiresAt.HasValue && item.ExpiresAt.Value < DateTime.UtcNow)
        {
            _cache.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public bool Remove(string key)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        if (string.IsNullOrWhiteSpace(key))
            return false;

        return _cache.TryRemove(key, out _);
    }

    /// <inheritdoc />
    public void Clear()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        _cache.Clear();
    }

    /// <inheritdoc />
    public T GetOrAdd<T>(string key, Func<T> factory, TimeSpan? expiration = null)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MemoryCacheManager));

        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentNullException(nameof(key));

        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        // First try without lock (fast path for cache hits)
        var now = DateTime.UtcNow;
        if (_cache.TryGetValue(key, out var item))
        {
            // A cached value of another type falls through to the factory, and the new value then
            // overwrites it.
            if (item.ExpiresAt == null || item.ExpiresAt.Value >= now)
            {
                if (item.Value is T typedValue)
                    return typedValue;
            }
            else
            {
                // Item expired - fall through to factory
                _cache.TryRemove(key, out _);
            }
        }

        // Get or create lock object for this key
        var lockObj = _keyLocks.GetOrAdd(key, _ => new object());

        // The per-key lock makes concurrent misses on the same key run the factory only once,
        // while other keys proceed in parallel.
        lock (lockObj)
        {
            // Double-check pattern: recheck cache under lock
            now = DateTime.UtcNow;
            if (_cache.TryGetValue(key, out item))
            {
                if (item.ExpiresAt == null || item.ExpiresAt.Value >= now)
                {
                    if (item.Value is T typedValue)
                        return typedValue;
                }
                else
                {
                    // Item expired
                    _cache.TryRemove(key, out _);
                }
            }

            // Add to cache under lock to prevent race conditions
            var value = factory();
            // The disposed check inside Set runs again here, so a dispose during the factory call
            // throws after the factory has already done its work.
            Set(key, value, expiration);
            return value;
        }
    }

    /// <summary>
    /// Disposes the cache manager and stops the cleanup timer
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is a plain bool, so a call racing with Dispose can still touch the cleared
        // dictionary.
        _disposed = true;
        _cleanupTimer?.Dispose();
        _cache.Clear();
    }

    private void CleanupExpiredItems(object? state)
    {
        if (_disposed)
            return;

        var now = DateTime.UtcNow;
        // Keys are collected into a list first, then removed, so removal does not change the
        // dictionary during the scan.
        var expiredKeys = _cache
            .Where(kvp => kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in expiredKeys)
            _cache.TryRemove(key, out _);
    }
}

/// <summary>
/// Internal cache item that tracks expiration
/// </summary>
internal sealed class CacheItem
{
    /// <summary>Gets or sets the cached value.</summary>
    public object? Value { get; set; }

    /// <summary>Gets or sets the UTC expiration timestamp, or null for no expiry.</summary>
    public DateTime? ExpiresAt { get; set; }
}
