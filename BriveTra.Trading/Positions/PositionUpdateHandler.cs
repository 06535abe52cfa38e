using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;

using BriveTra.Trading.Symbols;
using BriveTra.Trading.Time;

namespace BriveTra.Trading.Positions;

/// <summary>
/// Handler for processing position updates from WebSocket events.
/// </summary>
public sealed class PositionUpdateHandler
{
    private readonly IPositionRepository _repository;
    private readonly PositionCalculator _calculator;
    private readonly ISymbolRepository _symbolRepository;
    private readonly SymbolParametersCache _symbolParametersCache;
    private readonly ITimeProvider _timeProvider;

    /// <summary>
    /// Event raised when a position is added.
    /// </summary>
    public event EventHandler<Position>? PositionAdded;

    /// <summary>
    /// Event raised when a position is updated.
    /// </summary>
    public event EventHandler<Position>? PositionUpdated;

    /// <summary>
    /// Event raised when a position is closed.
    /// </summary>
    public event EventHandler<TicketId>? PositionClosed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PositionUpdateHandler"/> class.
    /// </summary>
    /// <param name="repository">The position repository.</param>
    /// <param name="calculator">The position calculator.</param>
    /// <param name="symbolRepository">The symbol repository.</param>
    /// <param name="timeProvider">Time provider used for timestamps. Defaults to a new <see cref="SystemTimeProvider"/>.</param>
    public PositionUpdateHandler(
        IPositionRepository repository,
        PositionCalculator calculator,
        ISymbolRepository symbolRepository,
        ITimeProvider? timeProvider = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        // Uses the same shared parameter cache as the service.
        _symbolParametersCache = SymbolParametersCache.Instance;
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    /// <summary>
    /// Handles a position event from WebSocket.
    /// </summary>
    /// <param name="eventType">The event type.</param>
    /// <param name="position">The position.</param>
    public void HandlePositionEvent(EnWebSocketEventType eventType, Position? position)
    {
        // Events without a position body are dropped.
        if (position == null)
            return;

        // Event types not listed here are ignored.
        switch (eventType)
        {
            case EnWebSocketEventType.New:
                HandleNewPosition(position);
                break;
            case EnWebSocketEventType.Update:
                HandleUpdatePosition(position);
                break;
            // Both a cancel and an end-of-day close remove the position.
            case EnWebSocketEventType.Cancel:
            case EnWebSocketEventType.ClosingByEndDay:
                HandleClosePosition(position.Id);
                break;
        }
    }

    /// <summary>
    /// Handles a new position event.
    /// </summary>
    private void HandleNewPosition(Position position)
    {
        // Get symbol and symbol parameters to calculate the position margin
        var symbol = _symbolRepository.Get(position.SymbolId);

        // An unknown symbol still gets the position cached and announced, just without digits or
        // margin.
        if (symbol != null)
        {
            position.SymbolDigits = symbol.Digits;

            var symbolParameters = _symbolParametersCache.Get(symbol.Id);
            var colReferenceSymbol = _symbolRepository.Get(symbol.ReferenceSymbolId);
            var referenceSymbolParameters = colReferenceSymbol != null ? _symbolParametersCache.Get(symbol.ReferenceSymbolId) : null;

            // Unlike the service, margin is skipped when the reference symbol is missing;
            // reference parameters may still be null.
            if (symbolParameters != null && colReferenceSymbol != null)
            {
                _calculator.CalculatePositionMargin(position, symbol, symbolParameters, colReferenceSymbol, referenceSymbolParameters);
            }
        }

        // Replaces any cached entry with the same id, so a repeated New event overwrites and
        // raises PositionAdded again.
        _repository.AddOrUpdate(position);
        PositionAdded?.Invoke(this, position);
    }

    /// <summary>
    /// Handles a position update event.
    /// </summary>
    private void HandleUpdatePosition(Position position)
    {
        var existingPosition = _repository.Get(position.Id);

        // Only these fields are copied into the cached instance; margin, digits and other fields
        // keep their earlier values.
        if (existingPosition != null)
        {
            existingPosition.CurrentPrice = position.CurrentPrice;
            existingPosition.ProfitLoss = position.ProfitLoss;
            existingPosition.Interest = position.Interest;
            existingPosition.StopLoss = position.StopLoss;
            existingPosition.TakeProfit = position.TakeProfit;
            // Stamped with local time, not a server time from the event.
            existingPosition.LastUpdateTime = _timeProvider.UtcNow;

            _repository.Update(existingPosition);
            PositionUpdated?.Invoke(this, existingPosition);
        }
        else
        {
            // An update for an unknown position is handled as new and raises PositionAdded, not
            // PositionUpdated.
            HandleNewPosition(position);
        }
    }

    /// <summary>
    /// Handles a position close event.
    /// </summary>
    private void HandleClosePosition(TicketId positionId)
    {
        // The event fires only when something was removed, so repeated close events notify once.
        if (_repository.Remove(positionId))
        {
            PositionClosed?.Invoke(this, positionId);
        }
    }

    /// <summary>
    /// Updates all positions for a symbol tick.
    /// </summary>
    /// <param name="symbolId">The symbol ID.</param>
    /// <param name="bid">The bid price.</param>
    /// <param name="ask">The ask price.</param>
    public void UpdatePositionsFromTick(SymbolId symbolId, double bid, double ask)
    {
        // A snapshot list, so the same positions are updated and then announced.
        var positions = _repository.GetBySymbolId(symbolId);

        _calculator.UpdateAllPositions(positions, symbolId, bid, ask);

        // Raised for each position after every tick, even if the calculator left it unchanged.
        foreach (var position in positions)
        {
            PositionUpdated?.Invoke(this, position);
        }
    }
}
