/*
 * Keeps one client parameter set per symbol id in a process-wide singleton over a concurrent
 * dictionary, which PositionCalculator reads by symbol id. Lookups return null for unknown ids
 * instead of throwing.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols;

public sealed class SymbolParametersCache
{
    private static readonly Lazy<SymbolParametersCache> _instance = new(() => new SymbolParametersCache());
    private readonly object _lockObject = new();
    private readonly ConcurrentDictionary<SymbolId, SymbolParameters> _cache;

    private SymbolParametersCache()
    {
        _cache = new ConcurrentDictionary<SymbolId, SymbolParameters>();
    }

    public static SymbolParametersCache Instance => _instance.Value;

    public void Add(SymbolParameters parameters)
    {
        if (parameters == null)
            throw new ArgumentNullException(nameof(parameters));

        // An existing entry for the same id is kept; AddOrUpdate replaces it instead.
        _cache.TryAdd(parameters.SymbolId, parameters);
    }

    public void AddOrUpdate(SymbolParameters parameters)
    {
        if (parameters == null)
            throw new ArgumentNullException(nameof(parameters));

        _cache[parameters.SymbolId] = parameters;
    }

    public void AddRange(IEnumerable<SymbolParameters> parametersList)
    {
        if (parametersList == null)
            throw new ArgumentNullException(nameof(parametersList));

        // The lock only serializes concurrent AddRange calls, since readers and single writes
        // never take it, so a reader can see a partly applied batch; a null element throws midway,
        // leaving earlier items stored.
        lock (_lockObject)
        {
            foreach (var parameters in parametersList)
            {
                _cache[parameters.SymbolId] = parameters;
            }
        }
    }

    public SymbolParameters? Get(SymbolId symbolId)
    {
        _cache.TryGetValue(symbolId, out var parameters);
        return parameters;
    }

    public IEnumerable<SymbolParameters> GetAll()
    {
        // Returns a snapshot copy, so callers can enumerate while the cache changes.
        return new List<SymbolParameters>(_cache.Values);
    }

    public bool Remove(SymbolId symbolId)
    {
        return _cache.TryRemove(symbolId, out _);
    }

    public bool Exists(SymbolId symbolId)
    {
        return _cache.ContainsKey(symbolId);
    }

    public void Clear()
    {
        _cache.Clear();
    }

    public int Count => _cache.Count;
}
