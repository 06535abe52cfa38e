/*
 * Contract for symbol lookups of two kinds: async calls that return ApiResponse-wrapped results
 * from the server, and synchronous GetCached calls that answer from symbols already held locally.
 */
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Market;

public interface ISymbolService
{
    Task<ApiResponse<IEnumerable<Symbol>>> GetAllSymbolsAsync(CancellationToken cancellationToken = default);
    Task<ApiResponse<IEnumerable<SymbolsGroup>>> GetTreeSymbolsAsync(CancellationToken cancellationToken = default);
    Task<ApiResponse<Symbol>> GetSymbolByIdAsync(SymbolId symbolId, CancellationToken cancellationToken = default);
    Task<ApiResponse<Symbol>> GetSymbolByNameAsync(string symbolName, CancellationToken cancellationToken = default);
    Task<ApiResponse<IEnumerable<Symbol>>> SearchSymbolsAsync(string query, CancellationToken cancellationToken = default);
    /// <summary>
    /// These calls are synchronous and unwrapped, so they can't report a server error; the
    /// single-symbol ones may return null on a miss.
    /// </summary>
    IEnumerable<Symbol> GetCachedSymbols();
    Symbol? GetCachedSymbol(SymbolId symbolId);
    Symbol? GetCachedSymbolByName(string symbolName);
}
