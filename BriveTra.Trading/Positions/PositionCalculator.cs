/*
 * Computes each position's profit/loss and margin from symbol quotes and stores the results on the
 * position. Client spread settings are applied to both the traded symbol and its reference symbol
 * through the injected profit and margin calculators. UpdateAllPositions finds the symbol in the
 * repository and its client parameters in the shared singleton parameter cache, then runs the
 * profit/loss calculation for every position on that symbol; margin is only computed through
 * CalculatePositionMargin. Failures inside the per-position methods are logged instead of thrown.
 * CalculateAccountTotals only sums the figures those methods already stored on each position.
 */
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Calculations;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;
using BriveTra.Trading.Symbols;

namespace BriveTra.Trading.Positions;

public sealed class PositionCalculator
{
    private readonly IProfitCalculator _profitCalculator;
    private readonly IMarginCalculator _marginCalculator;
    private readonly ISymbolRepository _symbolRepository;
    private readonly SymbolParametersCache _symbolParametersCache;

    public PositionCalculator(
        IProfitCalculator profitCalculator,
        IMarginCalculator marginCalculator,
        ISymbolRepository symbolRepository)
    {
        _profitCalculator = profitCalculator ?? throw new ArgumentNullException(nameof(profitCalculator));
        _marginCalculator = marginCalculator ?? throw new ArgumentNullException(nameof(marginCalculator));
        _symbolRepository = symbolRepository ?? throw new ArgumentNullException(nameof(symbolRepository));
        // Parameters come from the process-wide singleton rather than from the constructor, so
        // every instance reads the same entries that other code loads into that cache.
        _symbolParametersCache = SymbolParametersCache.Instance;
    }

    /// <summary>
    /// Calculate profit/loss and current price for a position.
    /// 
    /// - Long position: PnL reference = bid (you exit by selling at bid)
    /// - Short position: PnL reference = ask (you exit by buying at ask)
    /// </summary>
    public void CalculatePositionProfitLoss(
        Position position,
        double currentPrice,
        Symbol symbol,
        SymbolParameters? clientSymbol,
        Symbol? refSymbolInfo,
        SymbolParameters? clientRefSymbol)
    {
        // A null position or symbol returns silently without logging, unlike the margin path,
        // which logs a warning for a null symbol.
        if (position == null || symbol == null)
        {
            return;
        }

        try
        {
            // Calculate spread-adjusted bid and ask
            double bidWithSpread = symbol.Bid;
            double askWithSpread = symbol.Ask;

            // Without client parameters the raw quote bid and ask are used unchanged, and
            // commission stays 0 further down.
            if (clientSymbol != null)
            {
                bidWithSpread = _profitCalculator.CalculateBidWithSpread(
                    symbol.SpreadCalculation,
                    clientSymbol.SpreadType,
                    clientSymbol.SpreadValue,
                    clientSymbol.SpreadBidBalance,
                    symbol.Digits,
                    symbol.Bid,
                    symbol.Ask);

                // The ask calculation takes the already adjusted bid as its last argument, so the
                // bid has to be computed first.
                askWithSpread = _profitCalculator.CalculateAskWithSpread(
                    symbol.SpreadCalculation,
                    clientSymbol.SpreadType,
                    clientSymbol.SpreadValue,
                    clientSymbol.SpreadAskBalance,
                    symbol.Digits,
                    symbol.Ask,
                    symbol.Bid,
                    bidWithSpread);
            }

            // Calculate reference symbol bid and ask with spread
            double refBidWithSpread = 1;
            // Reference prices stay at 1 unless both the reference symbol and its client
            // parameters exist; the margin path starts them at 0 and falls back to raw reference
            // quotes instead.
            double refAskWithSpread = 1;

            if (refSymbolInfo != null && clientRefSymbol != null)
            {
                refBidWithSpread = _profitCalculator.CalculateBidWithSpread(
                    refSymbolInfo.SpreadCalculation,
                    clientRefSymbol.SpreadType,
                    clientRefSymbol.SpreadValue,
                    clientRefSymbol.SpreadBidBalance,
                    refSymbolInfo.Digits,
                    refSymbolInfo.Bid,
                    refSymbolInfo.Ask);

                refAskWithSpread = _profitCalculator.CalculateAskWithSpread(
                    refSymbolInfo.SpreadCalculation,
                    clientRefSymbol.SpreadType,
                    clientRefSymbol.SpreadValue,
                    clientRefSymbol.SpreadAskBalance,
                    refSymbolInfo.Digits,
                    refSymbolInfo.Ask,
                    refSymbolInfo.Bid,
                    refBidWithSpread);
            }

            // PnL reference price based on position side:
            // Long position => use BID (you sell at bid to close)
            // Short position => use ASK (you buy at ask to close)
            double pnlCurrentPrice = position.Side == EnSideType.Buy ? bidWithSpread : askWithSpread;
            // Example: for a Buy with adjusted bid 1.1000 and ask 1.1002, pnlCurrentPrice is
            // 1.1000 and pnlRefPrice is the adjusted reference bid; a Sell takes 1.1002 and the
            // reference ask.
            double pnlRefPrice = position.Side == EnSideType.Buy ? refBidWithSpread : refAskWithSpread;

            // Calculate close commission
            double closeCommission = 0;
            // A null CloseCommissionValue counts as 0, and the side-selected reference price feeds
            // the commission only.
            if (clientSymbol != null)
            {
                closeCommission = _profitCalculator.CalculateCloseCommission(
                    clientSymbol.CloseCommissionType,
                    clientSymbol.CloseCommissionValue ?? 0,
                    symbol.ContractSize,
                    position.Amount,
                    pnlCurrentPrice,  // PnL reference price
                    pnlRefPrice,  // Reference symbol PnL price
                    symbol.ReferenceSymbolCalculationType);
            }

            // Calculate profit/loss using the PnL reference price
            try
            {
                // The profit calculator gets both reference bid and ask rather than the
                // side-selected pnlRefPrice, so it chooses between them itself.
                double profitLoss = _profitCalculator.CalculateProfitLoss(
                    position.Side,
                    position.OpenPrice,
                    pnlCurrentPrice,  // bid for Long, ask for Short
                    position.Amount,
                    symbol.ContractSize,
                    closeCommission,
                    position.Interest,
                    symbol.CalculationType,
                    symbol.ReferenceSymbolCalculationType,
                    refBidWithSpread,
                    refAskWithSpread);

                // Store the PnL reference price in the position, then pass the raw price.
                position.CurrentPrice = pnlCurrentPrice;
                position.UpdateCurrentPrice(currentPrice);
                // Profit/loss is stored only after both price updates succeed; an exception from
                // the calculation or any of these updates goes to the inner catch.
                position.UpdateProfitLoss(profitLoss);
            }
            catch (Exception ex)
            {
                // This inner catch covers the profit calculation and the position updates, while
                // the outer one covers the spread and commission steps.
                LogManager.Instance.Error("Profit calculation", $"Failed to calculate profit/loss for position {position.Id}.", ex);
            }
        }
        catch (Exception ex)
        {
            LogManager.Instance.Error("Profit calculation", $"Failed to calculate position profit/loss for position {position?.Id}.", ex);
        }
    }

    /// <summary>
    /// Calculate margin for a position.
    /// </summary>
    public void CalculatePositionMargin(
        Position position,
        Symbol symbol,
        SymbolParameters? parameters,
        Symbol? referenceSymbol,
        SymbolParameters? refSymbolParams)
    {
        try
        {
            if (symbol == null)
            {
                LogManager.Instance.Warning("Margin calculation", $"Symbol is null for position {position?.Id}. Cannot calculate margin.");
                return;
            }

            if (parameters == null)
            {
                LogManager.Instance.Warning("Margin calculation", $"SymbolParameters is null for position {position?.Id} and symbol {symbol.Name}. Cannot calculate margin. This may happen due to network issues or incomplete data loading.");
                return;
            }

            // Reference prices start at 0 here, and raw reference quotes are used when a reference
            // symbol exists but its parameters do not.
            double refBidWithSpread = 0;
            double refAskWithSpread = 0;

            if (referenceSymbol != null)
            {
                refBidWithSpread = referenceSymbol.Bid;
                refAskWithSpread = referenceSymbol.Ask;

                if (refSymbolParams != null)
                {
                    refBidWithSpread = _profitCalculator.CalculateBidWithSpread(
                        referenceSymbol.SpreadCalculation,
                        refSymbolParams.SpreadType,
                        refSymbolParams.SpreadValue,
                        refSymbolParams.SpreadBidBalance,
                        referenceSymbol.Digits,
                        referenceSymbol.Bid,
                        referenceSymbol.Ask);

                    refAskWithSpread = _profitCalculator.CalculateAskWithSpread(
                        referenceSymbol.SpreadCalculation,
                        refSymbolParams.SpreadType,
                        refSymbolParams.SpreadValue,
                        refSymbolParams.SpreadAskBalance,
                        referenceSymbol.Digits,
                        referenceSymbol.Ask,
                        referenceSymbol.Bid,
                        refBidWithSpread);
                }
            }

            // Margin is based on the position's OpenPrice rather than a current quote; only the
            // reference prices bring in live market data.
            position.UsedMargin = _marginCalculator.CalculateMargin(
                position.Side,
                position.Amount,
                parameters.InitialMarginType,
                parameters.InitialMarginReferenceSymbolCalculationType,
                parameters.InitialMargin,
                position.OpenPrice,
                symbol.ContractSize,
                refAskWithSpread,
                refBidWithSpread);
        }
        catch (Exception ex)
        {
            LogManager.Instance.Error("Margin calculation", $"Failed to calculate margin for position {position?.Id}.", ex);
        }
    }

    /// <summary>
    /// Update all positions for a given symbol.
    /// </summary>
    public void UpdateAllPositions(
        IEnumerable<Position> positions,
        SymbolId symbolId,
        double bid,
        double ask)
    {
        // An unknown symbol id returns without touching any position.
        var symbol = _symbolRepository.Get(symbolId);
        if (symbol == null)
        {
            return;
        }

        // Parameters may be null here, in which case the profit path uses raw quotes and zero
        // commission.
        var parameters = _symbolParametersCache.Get(symbolId);

        // Get reference symbol
        var referenceSymbol = _symbolRepository.Get(symbol.ReferenceSymbolId);
        // Reference parameters are looked up only when the reference symbol exists; otherwise the
        // reference prices in the profit path stay at 1.
        var refParameters = referenceSymbol != null ? _symbolParametersCache.Get(symbol.ReferenceSymbolId) : null;

        // The bid and ask arguments only choose the raw currentPrice passed to UpdateCurrentPrice;
        // the adjusted PnL prices come from the repository symbol's own quotes.
        foreach (var position in positions)
        {
            // Positions on other symbols are skipped, so callers can pass an account's whole
            // position list.
            if (position.SymbolId != symbolId)
            {
                continue;
            }

            // Determine current price based on position side
            double currentPrice = position.Side == EnSideType.Buy ? bid : ask;

            // Calculate profit/loss
            CalculatePositionProfitLoss(position, currentPrice, symbol, parameters, referenceSymbol, refParameters);
        }
    }

    /// <summary>
    /// Calculate account total profit/loss and total used margin.
    /// </summary>
    public (double TotalProfitLoss, double TotalUsedMargin) CalculateAccountTotals(
        IEnumerable<Position> positions)
    {
        double totalProfitLoss = 0;
        double totalUsedMargin = 0;

        foreach (var position in positions)
        {
            totalProfitLoss += position.ProfitLoss;
            totalUsedMargin += position.UsedMargin;
        }

        // Sums are rounded once, after adding, to two decimals with midpoints away from zero, e.g.
        // a total of 12.125 becomes 12.13; an empty list gives (0, 0).
        return (
            Math.Round(totalProfitLoss, 2, MidpointRounding.AwayFromZero),
            Math.Round(totalUsedMargin, 2, MidpointRounding.AwayFromZero)
        );
    }
}
