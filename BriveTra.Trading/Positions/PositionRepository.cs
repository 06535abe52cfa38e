using System.Collections.Concurrent;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Repository for position state management.
/// </summary>
public sealed class PositionRepository : IPositionRepository
{
    /// <summary>
    /// Keyed by position id, so one entry per ticket; concurrent access lets event handlers and API
    /// calls touch the cache from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<TicketId, Position> _positions;

    /// <summary>
    /// Gets the number of positions in the repository.
    /// </summary>
    public int Count => _positions.Count;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionRepository"/> class.
    /// </summary>
    public PositionRepository()
    {
        _positions = new ConcurrentDictionary<TicketId, Position>();
    }

    /// <summary>
    /// Adds a position to the repository.
    /// </summary>
    /// <param name="position">The position.</param>
    public void Add(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // TryAdd keeps the existing entry when the id is already present; the new position is
        // silently dropped, not merged.
        _positions.TryAdd(position.Id, position);
    }

    /// <summary>
    /// Updates an existing position in the repository.
    /// </summary>
    /// <param name="position">The position.</param>
    public void Update(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Inserts when absent and replaces when present, so after this call the stored value is
        // always the given instance.
        _positions.AddOrUpdate(position.Id, position, (key, existingValue) => position);
    }

    /// <summary>
    /// Adds or replaces a position in the repository.
    /// </summary>
    /// <param name="position">The position.</param>
    public void AddOrUpdate(Position position)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Indexer assignment replaces any entry with the same id, so the last writer wins.
        _positions[position.Id] = position;
    }

    /// <summary>
    /// Removes a position from the repository.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <returns>True if removed; otherwise false.</returns>
    public bool Remove(TicketId positionId)
    {
        return _positions.TryRemove(positionId, out _);
    }

    /// <summary>
    /// Gets a position by ID.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <returns>The position if found; otherwise null.</returns>
    public Position? Get(TicketId positionId)
    {
        _positions.TryGetValue(positionId, out var position);
        return position;
    }

    /// <summary>
    /// Gets all positions in the repository.
    /// </summary>
    /// <returns>All positions.</returns>
    public IEnumerable<Position> GetAll()
    {
        // Returns the live values collection, not a copy filtered by account; callers see every
        // account's positions.
        return _positions.Values;
    }

    /// <summary>
    /// Gets all positions for a specific account.
    /// </summary>
    /// <param name="accountId">The account ID.</param>
    /// <returns>Positions for the account.</returns>
    public IEnumerable<Position> GetByAccountId(AccountId accountId)
    {
        // Builds a snapshot list so callers can enumerate more than once without seeing concurrent
        // changes; an unknown account yields an empty list, not null.
        var result = new List<Position>();
        foreach (var position in _positions.Values)
        {
            if (position.AccountId.Equals(accountId))
                result.Add(position);
        }
        
        return result;
    }

    /// <summary>
    /// Gets all positions for a specific symbol.
    /// </summary>
    /// <param name="symbolId">The symbol ID.</param>
    /// <returns>Positions for the symbol.</returns>
    public IEnumerable<Position> GetBySymbolId(SymbolId symbolId)
    {
        // Snapshot list, as above; positions added after this loop starts may or may not be
        // included.
        var result = new List<Position>();
        foreach (var position in _positions.Values)
        {
            if (position.SymbolId == symbolId)
                result.Add(position);
        }
        
        return result;
    }

    /// <summary>
    /// Checks if a position exists.
    /// </summary>
    /// <param name="positionId">The position ID.</param>
    /// <returns>True if it exists; otherwise false.</returns>
    public bool Exists(TicketId positionId)
    {
        return _positions.ContainsKey(positionId);
    }

    /// <summary>
    /// Clears all positions.
    /// </summary>
    public void Clear()
    {
        // Removes positions of every account, not just one.
        _positions.Clear();
    }
}
