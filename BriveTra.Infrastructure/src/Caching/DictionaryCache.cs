using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BriveTra.Infrastructure.Caching;

/// <summary>
/// Generic dictionary-based cache with optional per-entry expiration.
/// </summary>
/// <typeparam name="TKey">Cache key type.</typeparam>
/// <typeparam name="TValue">Cache value type.</typeparam>
public sealed class DictionaryCache<TKey, TValue> where TKey : notnull
{
    /// <summary>
    /// Each entry stores its own absolute expiry, so a later change to the default does not affect
    /// entries already added.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, CacheEntry<TValue>> _cache;
    private readonly TimeSpan? _defaultExpiration;

    /// <summary>
    /// Initializes a new instance of the <see cref="DictionaryCache{TKey, TValue}"/> class.
    /// </summary>
    /// <param name="defaultExpiration">Default entry lifetime. Null means infinite.</param>
    public DictionaryCache(TimeSpan? defaultExpiration = null)
    {
        _cache = new ConcurrentDictionary<TKey, CacheEntry<TValue>>();
        _defaultExpiration = defaultExpiration;
    }

    /// <summary>
    /// Gets the number of cached entries currently stored.
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// Adds or replaces a cached value.
    /// </summary>
    /// <param name="key">Cache key.</param>
    /// <param name="value">Cache value.</param>
    /// <param name="expiration">Optional custom expiration for this entry.</param>
    public void Add(TKey key, TValue value, TimeSpan? expiration = null)
    {
        // An explicit expiration overrides the default; with both null the entry never expires.
        var exp = expiration ?? _defaultExpiration;
        var entry = new CacheEntry<TValue>
        {
            Value = value,
            ExpiresAt = exp.HasValue ? DateTime.UtcNow.Add(exp.Value) : null
        };

        // Last writer wins; Add never fails on a duplicate key, so it behaves the same as
        // AddOrUpdate.
        _cache[key] = entry;
    }

    /// <summary>
    /// Adds or updates a value in the cache. Always replaces existing value.
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="value">The value to cache</param>
    /// <param name="expiration">Optional expiration time</param>
    public void AddOrUpdate(TKey key, TValue value, TimeSpan? expiration = null)
    {
        var exp = expiration ?? _defaultExpiration;
        var entry = new CacheEntry<TValue>
        {
            Value = value,
            ExpiresAt = exp.HasValue ? DateTime.UtcNow.Add(exp.Value) : null
        };

        _cache.AddOrUpdate(key, entry, (_, _) => entry);
    }

    /// <summary>
    /// Tries to retrieve a value from the cache
    /// </summary>
    /// <param name="key">The key to lookup</param>
    /// <param name="value">Output: the cached value if found and not expired</param>
    /// <returns>True if value exists and not expired, false otherwise</returns>
    public bool TryGet(TKey key, out TValue? value)
    {
        value = default;

        if (!_cache.TryGetValue(key, out var entry))
            return false;

        // An entry is still valid at exactly its expiry instant, because only a strictly earlier
        // time counts as expired.
        if (entry.ExpiresAt.HasValue && entry.ExpiresAt.Value < DateTime.UtcNow)
        {
            // Expired entries are removed lazily on read; if another thread replaced the key
            // meanwhile, the fresh entry may be removed too.
            _cache.TryRemove(key, out _);
            return false;
        }

        value = entry.Value;
        return true;
    }

    /// <summary>
    /// Gets a value from the cache by key
    /// </summary>
    /// <param name="key">The key to lookup</param>
    /// <returns>The cached value or null if not found/expired</returns>
    public TValue? Get(TKey key)
    {
        // A stored default value cannot be told apart from a miss here; use TryGet when that
        // matters.
        TryGet(key, out var value);
        return value;
    }

    /// <summary>
    /// Checks if a key exists in the cache (and not expired)
    /// </summary>
    /// <param name="key">The key to check</param>
    /// <returns>True if key exists and not expired</returns>
    public bool ContainsKey(TKey key)
    {
        if (!_cache.TryGetValue(key, out var entry))
            return false;

        if (entry.ExpiresAt.HasValue && entry.ExpiresAt.Value < DateTime.UtcNow)
        {
            _cache.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes a value from the cache
    /// </summary>
    /// <param name="key">The key to remove</param>
    /// <returns>True if the key was removed, false if it didn't exist</returns>
    public bool Remove(TKey key)
    {
        return _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Clears all entries from the cache
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Gets all non-expired values from the cache
    /// </summary>
    /// <returns>All cached values that haven't expired</returns>
    public IEnumerable<TValue?> GetAll()
    {
        var now = DateTime.UtcNow;
        var expiredKeys = new List<TKey>();

        foreach (var kvp in _cache)
        {
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            {
                expiredKeys.Add(kvp.Key);
            }
            else
            {
                // The enumeration is lazy, so nothing is checked or removed until it is iterated.
                // If the caller stops early, the expired keys are never removed.
                yield return kvp.Value.Value;
            }
        }

        // Clean up expired entries
        foreach (var key in expiredKeys)
            _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Gets all non-expired entries with their keys
    /// </summary>
    /// <returns>Collection of KeyValuePair objects</returns>
    public IEnumerable<KeyValuePair<TKey, TValue?>> GetAllWithKeys()
    {
        var now = DateTime.UtcNow;
        var expiredKeys = new List<TKey>();

        foreach (var kvp in _cache)
        {
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            {
                // Expired keys are gathered and removed only after the walk, so the dictionary is
                // not changed while the loop reads from it.
                expiredKeys.Add(kvp.Key);
            }
            else
            {
                yield return new KeyValuePair<TKey, TValue?>(kvp.Key, kvp.Value.Value);
            }
        }

        // Clean up expired entries
        foreach (var key in expiredKeys)
            _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Cleans up expired entries from the cache
    /// </summary>
    public void CleanExpired()
    {
        var now = DateTime.UtcNow;
        var expiredKeys = new List<TKey>();

        foreach (var kvp in _cache)
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
                expiredKeys.Add(kvp.Key);

        foreach (var key in expiredKeys)
            _cache.TryRemove(key, out _);
    }
}

/// <summary>
///     Internal wrapper for cached values with expiration tracking
/// </summary>
/// <typeparam name="T">Value type</typeparam>
internal sealed class CacheEntry<T>
{
    /// <summary>Gets or sets the cached value.</summary>
    public T? Value { get; set; }

    /// <summary>Gets or sets the UTC expiration timestamp, or null for no expiry.</summary>
    public DateTime? ExpiresAt { get; set; }
}
