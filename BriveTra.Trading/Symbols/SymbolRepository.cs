/*
 * Stores symbols in a process-wide singleton with two concurrent dictionaries, one keyed by id and
 * one by case-insensitive name, which PositionCalculator reads through ISymbolRepository. Every
 * write that touches both maps takes one lock so the two change together, while reads go straight
 * to the dictionaries without locking. Add and AddRange never overwrite an entry; Update and
 * AddOrUpdate replace by id and also drop the old name after a rename.
 */
using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Symbols;

public sealed class SymbolRepository : ISymbolRepository
{
    private static readonly Lazy<SymbolRepository> _instance = new(() => new SymbolRepository());
    private readonly object _lockObject = new();
    private readonly ConcurrentDictionary<SymbolId, Symbol> _symbolsById;
    private readonly ConcurrentDictionary<string, Symbol> _symbolsByName;

    private SymbolRepository()
    {
        _symbolsById = new ConcurrentDictionary<SymbolId, Symbol>();
        // Name keys compare ordinally ignoring case, so "eurusd" and "EURUSD" are the same entry.
        _symbolsByName = new ConcurrentDictionary<string, Symbol>(StringComparer.OrdinalIgnoreCase);
    }

    public static SymbolRepository Instance => _instance.Value;
    public int Count => _symbolsById.Count;

    public void Add(Symbol symbol)
    {
        if (symbol == null)
            throw new ArgumentNullException(nameof(symbol));

        lock (_lockObject)
        {
            // Each TryAdd is independent: a new id whose name is already taken gets stored by id,
            // while that name keeps resolving to the earlier symbol.
            _symbolsById.TryAdd(symbol.Id, symbol);
            _symbolsByName.TryAdd(symbol.Name, symbol);
        }
    }

    public void AddRange(IEnumerable<Symbol> symbols)
    {
        if (symbols == null)
            throw new ArgumentNullException(nameof(symbols));

        lock (_lockObject)
        {
            foreach (var symbol in symbols)
            {
                _symbolsById.TryAdd(symbol.Id, symbol);
                _symbolsByName.TryAdd(symbol.Name, symbol);
            }
        }
    }

    public void Update(Symbol symbol)
    {
        if (symbol == null)
            throw new ArgumentNullException(nameof(symbol));

        lock (_lockObject)
        {
            // Drop the old name on a rename, so the previous name does not resolve to this symbol; an
            // unchanged name stays in place, so a lookup by name never misses it during the update.
            if (_symbolsById.TryGetValue(symbol.Id, out var oldSymbol) && oldSymbol.Name != symbol.Name)
            {
                // The rename check compares names case-sensitively while the name map ignores
                // case, so a change from "Eurusd" to "EURUSD" removes the key and re-adds it just
                // below.
                _symbolsByName.TryRemove(oldSymbol.Name, out _);
            }
            _symbolsById[symbol.Id] = symbol;
            _symbolsByName[symbol.Name] = symbol;
        }
    }

    public void AddOrUpdate(Symbol symbol)
    {
        if (symbol == null)
            throw new ArgumentNullException(nameof(symbol));

        lock (_lockObject)
        {
            // Runs the same steps as Update, so the two behave alike for existing and new ids.
            if (_symbolsById.TryGetValue(symbol.Id, out var oldSymbol) && oldSymbol.Name != symbol.Name)
            {
                _symbolsByName.TryRemove(oldSymbol.Name, out _);
            }
            _symbolsById[symbol.Id] = symbol;
            _symbolsByName[symbol.Name] = symbol;
        }
    }

    public bool Remove(SymbolId symbolId)
    {
        lock (_lockObject)
        {
            if (_symbolsById.TryRemove(symbolId, out var symbol))
            {
                // The name entry is removed using the removed symbol's own name, keeping both maps
                // in step.
                _symbolsByName.TryRemove(symbol.Name, out _);
                return true;
            }
            return false;
        }
    }

    public Symbol? Get(SymbolId symbolId)
    {
        _symbolsById.TryGetValue(symbolId, out var symbol);
        return symbol;
    }

    public Symbol? GetByName(string symbolName)
    {
        // Blank or null names return null before the lookup, which also keeps a null key away from
        // the dictionary.
        if (string.IsNullOrWhiteSpace(symbolName))
            return null;

        _symbolsByName.TryGetValue(symbolName, out var symbol);
        return symbol;
    }

    public IEnumerable<Symbol> GetAll()
    {
        return new List<Symbol>(_symbolsById.Values);
    }

    public IEnumerable<Symbol> Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return GetAll();

        var searchQuery = query.Trim();
        // Capacity is sized to the whole repository, the most the search can return.
        var results = new List<Symbol>(_symbolsById.Count);

        foreach (var symbol in _symbolsById.Values)
        {
            // The description is checked only when the name does not match, so each symbol is
            // added at most once; null descriptions are skipped.
            if (symbol.Name.IndexOf(searchQuery, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                results.Add(symbol);
            }
            else if (symbol.Description != null && symbol.Description.IndexOf(searchQuery, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                results.Add(symbol);
            }
        }

        return results;
    }

    public bool Exists(SymbolId symbolId)
    {
        return _symbolsById.ContainsKey(symbolId);
    }

    public bool ExistsByName(string symbolName)
    {
        if (string.IsNullOrWhiteSpace(symbolName))
            return false;

        return _symbolsByName.ContainsKey(symbolName);
    }

    public void Clear()
    {
        lock (_lockObject)
        {
            // Both maps are cleared under the lock so a concurrent write cannot leave one map
            // holding entries the other lacks.
            _symbolsById.Clear();
            _symbolsByName.Clear();
        }
    }
}
