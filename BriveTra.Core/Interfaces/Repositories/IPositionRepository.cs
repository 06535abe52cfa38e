/*
 * Contract for the in-memory position store keyed by TicketId, with lookups filtered by account or
 * by symbol.
 */
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Repositories;

/// <summary>
/// In-memory store of the account's open positions.
/// </summary>
public interface IPositionRepository
{
    int Count { get; }
    void Add(Position position);
    void Update(Position position);
    void AddOrUpdate(Position position);
    /// <summary>
    /// Returns whether a position with that ticket was there to remove.
    /// </summary>
    bool Remove(TicketId positionId);
    Position? Get(TicketId positionId);
    IEnumerable<Position> GetAll();
    IEnumerable<Position> GetByAccountId(AccountId accountId);
    IEnumerable<Position> GetBySymbolId(SymbolId symbolId);
    bool Exists(TicketId positionId);
    void Clear();
}
