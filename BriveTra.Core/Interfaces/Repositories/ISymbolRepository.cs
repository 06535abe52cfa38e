/*
 * Contract for the in-memory symbol store, reachable both by SymbolId and by name, with a
 * free-text Search over the stored symbols.
 */
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// In-memory store of the symbols, by id and by name.
/// </summary>
public interface ISymbolRepository
{
    int Count { get; }
    void Add(Symbol symbol);
    /// <summary>
    /// Bulk-load counterpart of Add that takes any sequence of symbols.
    /// </summary>
    void AddRange(IEnumerable<Symbol> symbols);
    void Update(Symbol symbol);
    void AddOrUpdate(Symbol symbol);
    bool Remove(SymbolId symbolId);
    Symbol? Get(SymbolId symbolId);
    Symbol? GetByName(string symbolName);
    IEnumerable<Symbol> GetAll();
    IEnumerable<Symbol> Search(string query);
    bool Exists(SymbolId symbolId);
    bool ExistsByName(string symbolName);
    void Clear();
}
