using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveTra.Infrastructure.Caching;

/// <summary>
/// Thread-safe in-memory cache wrapping ConcurrentDictionary with expiration support
/// </summary>
public sealed class DictionaryCache<TKey, TValue>
    where TKey : notnull
{
    /// <summary>
    /// Each entry carries its own absolute UTC expiry; a null expiry means the entry never goes
    /// stale.
    /// </summary>
    private readonly ConcurrentDictionary<TKey, CacheEntry<TValue>> _cache;
    private readonly TimeSpan? _defaultExpiration;

    public DictionaryCache(TimeSpan? defaultExpiration = null)
    {
        _cache = new ConcurrentDictionary<TKey, CacheEntry<TValue>>();
        _defaultExpiration = defaultExpiration;
    }

    /// <summary>
    /// Add or update a cache entry
    /// </summary>
    public void Add(TKey key, TValue value, TimeSpan? expiration = null)
    {
        // A per-call expiration overrides the default; if both are null the entry never expires.
        // Example: a 30-second expiration set at 12:00:00 UTC gives ExpiresAt 12:00:30.
        TimeSpan? expirationTime = expiration ?? _defaultExpiration;
        CacheEntry<TValue> entry = new()
        {
            Value = value,
            ExpiresAt = expirationTime.HasValue
                ? DateTime.UtcNow.Add(expirationTime.Value)
                : null
        };
        // The indexer overwrites any existing entry, so re-adding a key also resets its expiry.
        _cache[key] = entry;
    }

    /// <summary>
    /// Add or update a cache entry
    /// </summary>
    public void AddOrUpdate(TKey key, TValue value, TimeSpan? expiration = null)
    {
        TimeSpan? expirationTime = expiration ?? _defaultExpiration;
        CacheEntry<TValue> entry = new()
        {
            Value = value,
            ExpiresAt = expirationTime.HasValue
                ? DateTime.UtcNow.Add(expirationTime.Value)
                : null
        };

        // Both the add and the update path store the same prebuilt entry, so the result matches
        // Add; the expiry is fixed before the call.
        _ = _cache.AddOrUpdate(key, entry, (_, _) => entry);
    }

    /// <summary>
    /// Try to get a value from cache
    /// </summary>
    public bool TryGet(TKey key, out TValue value)
    {
        value = default(TValue);

        if (!_cache.TryGetValue(key, out CacheEntry<TValue>? entry))
        {
            return false;
        }

        // Check if expired
        if (entry.ExpiresAt.HasValue && entry.ExpiresAt.Value < DateTime.UtcNow)
        {
            // Stale entries are removed lazily on read, so Count can include expired items until
            // something touches them.
            _ = _cache.TryRemove(key, out _);
            return false;
        }

        value = entry.Value;
        return true;
    }

    /// <summary>
    /// Get value or default if not found
    /// </summary>
    public TValue? Get(TKey key)
    {
        // On a miss or an expired entry, value keeps the default set by TryGet.
        _ = TryGet(key, out TValue? value);
        return value;
    }

    /// <summary>
    /// Check if key exists and is not expired
    /// </summary>
    public bool ContainsKey(TKey key)
    {
        if (!_cache.TryGetValue(key, out CacheEntry<TValue>? entry))
            return false;

        if (entry.ExpiresAt.HasValue && entry.ExpiresAt.Value < DateTime.UtcNow)
        {
            _ = _cache.TryRemove(key, out _);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Remove a cache entry
    /// </summary>
    public bool Remove(TKey key)
    {
        return _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Clear all cache entries
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Get all values (filters out expired entries)
    /// </summary>
    public IEnumerable<TValue> GetAll()
    {
        DateTime now = DateTime.UtcNow;

        // Iterate and filter (only evaluate what's needed)
        List<TKey> expiredKeys = [];

        // This is an iterator, so nothing runs until the caller enumerates it, and the cleanup
        // below runs only if the enumeration reaches the end.
        foreach (KeyValuePair<TKey, CacheEntry<TValue>> kvp in _cache)
        {
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            {
                expiredKeys.Add(kvp.Key);
                continue;
            }

            // Enumerating a ConcurrentDictionary does not block writers, so entries added or
            // removed during iteration may or may not show up.
            yield return kvp.Value.Value;
        }

        // Clean up expired entries after enumeration
        foreach (TKey key in expiredKeys)
        {
            // Removal is deferred until after the loop so the dictionary is not changed while this
            // method is still walking it.
            _ = _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Get all key-value pairs (filters out expired entries)
    /// </summary>
    public IEnumerable<KeyValuePair<TKey, TValue>> GetAllWithKeys()
    {
        var now = DateTime.UtcNow;

        // Iterate and filter (only evaluate what's needed)
        var expiredKeys = new List<TKey>();

        foreach (var kvp in _cache)
        {
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            {
                expiredKeys.Add(kvp.Key);
                continue;
            }

            // Same deferred-cleanup rule as GetAll: if the caller stops early, expired keys stay
            // in place.
            yield return new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Value);
        }

        // Clean up expired entries after enumeration
        foreach (var key in expiredKeys)
        {
            _ = _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Get count of all entries (including expired ones)
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// Clean up expired entries
    /// </summary>
    public void CleanExpired()
    {
        // One timestamp is used for the whole pass, so every entry is judged against the same
        // instant.
        DateTime now = DateTime.UtcNow;
        List<TKey> expiredKeys = [];

        foreach (KeyValuePair<TKey, CacheEntry<TValue>> kvp in _cache)
        {
            if (kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            {
                expiredKeys.Add(kvp.Key);
            }
        }

        foreach (TKey key in expiredKeys)
        {
            _ = _cache.TryRemove(key, out _);
        }
    }
}

// Cache entry with expiration (generic version)
internal sealed class CacheEntry<T>
{
    public T Value { get; set; } = default!;
    public DateTime? ExpiresAt { get; set; }
}
