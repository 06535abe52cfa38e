/*
 * Contract for a string-keyed cache whose Set, Get and GetOrAdd each take the value type per call
 * rather than per cache.
 */
namespace BriveTra.Core.Interfaces.Caching;

/// <summary>
/// Key/value cache with optional expiry.
/// </summary>
public interface ICacheManager
{
    int Count { get; }
    void Set<T>(string key, T value, TimeSpan? expiration = null);
    T? Get<T>(string key);
    bool Exists(string key);
    bool Remove(string key);
    void Clear();
    T GetOrAdd<T>(string key, Func<T> factory, TimeSpan? expiration = null);
}
