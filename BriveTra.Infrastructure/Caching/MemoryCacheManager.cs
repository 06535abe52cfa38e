using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BriveTra.Core.Exceptions;
using BriveTra.Core.Interfaces.Caching;

namespace BriveTra.Infrastructure.Caching;

/// <summary>
/// Thread-safe in-memory cache manager implementation
/// </summary>
public sealed class MemoryCacheManager : ICacheManager, IDisposable
{
    // Thread-safe singleton implementation using Lazy
    private static readonly Lazy<MemoryCacheManager> _instance = new(() => new MemoryCacheManager());

    /// <summary>
    /// Gets the singleton instance of the cache manager
    /// </summary>
    public static MemoryCacheManager Instance => _instance.Value;

    private readonly ConcurrentDictionary<string, CacheItem> _cache;
    private readonly ConcurrentDictionary<string, object> _keyLocks;
    /// <summary>
    /// The timer field keeps the timer referenced so it is not collected while the singleton lives.
    /// </summary>
    private readonly Timer _cleanupTimer;
    /// <summary>
    /// This is a plain bool that is neither volatile nor locked, so other threads may briefly miss
    /// the disposed state.
    /// </summary>
    private bool _disposed;

    private MemoryCacheManager()
    {
        _cache = new ConcurrentDictionary<string, CacheItem>();
        _keyLocks = new ConcurrentDictionary<string, object>();

        // Start background cleanup task (every 5 minutes)
        _cleanupTimer = new Timer(CleanupExpiredItems, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Stores a value in the cache with an optional expiration time
    /// </summary>
    public void Set<T>(string key, T value, TimeSpan? expiration = null)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        // An empty or whitespace key is rejected on writes, while the read methods just return a
        // miss.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentNullException(nameof(key));
        }

        // Unlike DictionaryCache there is no default expiration here; a null expiration means the
        // item never expires.
        CacheItem item = new()
        {
            Value = value,
            ExpiresAt = expiration.HasValue ? DateTime.UtcNow.Add(expiration.Value) : null
        };

        _cache[key] = item;
    }

    /// <summary>
    /// Retrieves a value from the cache
    /// </summary>
    public T? Get<T>(string key)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            return default;
        }

        if (!_cache.TryGetValue(key, out CacheItem? item))
        {
            return default;
        }

        // Check if item has expired
        if (item.ExpiresAt.HasValue && item.ExpiresAt.Value < DateTime.UtcNow)
        {
            _ = _cache.TryRemove(key, out _);
            return default;
        }

        // If a key holds a value of another type, the result is default, just as for a miss.
        return item.Value is T typedValue ? typedValue : default;
    }

    /// <summary>
    /// Checks if a key exists in the cache and hasn't expired
    /// </summary>
    public bool Exists(string key)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (!_cache.TryGetValue(key, out CacheItem? item))
        {
            return false;
        }

        if (item.ExpiresAt.HasValue && item.ExpiresAt.Value < DateTime.UtcNow)
        {
            _ = _cache.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes a value from the cache
    /// </summary>
    public bool Remove(string key)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Clears all values from the cache
    /// </summary>
    public void Clear()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        _cache.Clear();
    }

    /// <summary>
    /// Gets or adds an item to the cache using a factory method
    /// </summary>
    public T GetOrAdd<T>(string key, Func<T> factory, TimeSpan? expiration = null)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MemoryCacheManager));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (factory == null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        // The fast path checks without locking, so most hits never touch the per-key lock.
        DateTime now = DateTime.UtcNow;

        // Fast path: check if value exists and hasn't expired
        if (_cache.TryGetValue(key, out CacheItem? item))
        {
            // This uses >= now, so an item is treated as live at exactly its expiry, matching the
            // < check elsewhere.
            if (!item.ExpiresAt.HasValue || item.ExpiresAt.Value >= now)
            {
                // A live item of the wrong type falls through and gets replaced by the factory
                // result under the lock.
                if (item.Value is T typedValue)
                {
                    return typedValue;
                }
            }
            else
            {
                // Item has expired, remove it
                _ = _cache.TryRemove(key, out _);
            }
        }

        // Get a lock object for this specific key
        object keyLock = _keyLocks.GetOrAdd(key, _ => new object());

        // Lock on this specific key to prevent multiple threads from calling factory for the same key
        lock (keyLock)
        {
            // The time is read again because waiting for the lock may have taken long enough for
            // the item to expire.
            now = DateTime.UtcNow;

            // Double-check: another thread might have added it while we were waiting
            if (_cache.TryGetValue(key, out item))
            {
                if (!item.ExpiresAt.HasValue || item.ExpiresAt.Value >= now)
                {
                    if (item.Value is T typedValue)
                    {
                        return typedValue;
                    }
                }
                else
                {
                    _ = _cache.TryRemove(key, out _);
                }
            }

            // Generate value and store it
            T value = factory();
            // Set does a plain overwrite, so a concurrent Set on the same key from outside this
            // lock can be lost or can replace this value.
            Set(key, value, expiration);
            return value;
        }
    }

    /// <summary>
    /// Gets the count of items in the cache
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// Background cleanup of expired items
    /// </summary>
    private void CleanupExpiredItems(object? state)
    {
        // A callback that is already queued can still fire after Dispose, so this check stops it
        // from touching the cleared cache.
        if (_disposed)
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        // The expired keys are gathered into a list first so removal does not overlap with the
        // enumeration.
        List<string> expiredKeys = _cache
            .Where(kvp => kvp.Value.ExpiresAt.HasValue && kvp.Value.ExpiresAt.Value < now)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (string key in expiredKeys)
        {
            _ = _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Disposes resources
    /// </summary>
    #region IDisposable Support
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that calls made during teardown throw rather than use a cache
        // that is being cleared.
        _disposed = true;
        _cleanupTimer.Dispose();
        _cache.Clear();
    }
    #endregion IDisposable Support
}

/// <summary>
/// Represents a cached item with expiration
/// </summary>
internal sealed class CacheItem
{
    public object Value { get; set; } = null!;
    public DateTime? ExpiresAt { get; set; }
}
