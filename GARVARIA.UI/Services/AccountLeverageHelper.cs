/*
 * Derives the active account's leverage as a "1:N" string from cached margin parameters of major
 * currency pairs. GetActiveAccountLeverageString gets the client from the shared client service.
 * GetLeverageString tries the pairs in a fixed order and returns the first positive result.
 * GetReferencePrice supplies a price when margin is a fixed value.
 */
using System;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.Services;

/// <summary>
/// Helper class to get current account leverage information
/// </summary>
public static class AccountLeverageHelper
{
    /// <summary>
    /// Gets the current account leverage as a string (e.g., "1:100", "1:500")
    /// </summary>
    /// <returns>Leverage string or null if not available</returns>
    public static string? GetActiveAccountLeverageString()
    {
        // Any exception from client or cache access is swallowed and returned as null, the same
        // result as having no data.
        try
        {
            var client = BriveTraClientService.Instance.Client;
            if (client == null)
                return null;

            return GetLeverageString(client);
        }
        catch
        {
            return null;
        }
    }

    private static string? GetLeverageString(BriveTraClient client)
    {
        var commonPairs = new[] { "EURUSD", "GBPUSD", "AUDUSD", "NZDUSD", "USDCHF", "USDCAD", "USDJPY" };
        
        foreach (var symbolName in commonPairs)
        {
            var symbol = client.MarketData.GetCachedSymbolByName(symbolName);
            if (symbol == null) continue;

            var symbolParams = client.Account.GetCachedSymbolParameters(symbol.Id);
            if (symbolParams == null || symbolParams.InitialMargin <= 0) continue;

            if (symbolParams.InitialMarginType == EnInitialMarginType.Percentage)
            {
                // Percentage margin: InitialMargin 1 gives 100/1 = 100, so "1:100", and 0.2 gives
                // "1:500"; a margin above 200 rounds to 0 and the loop moves on to the next pair.
                int marginPercent = (int)Math.Round(100d / symbolParams.InitialMargin);
                if (marginPercent > 0) return $"1:{marginPercent}";
            }
            else if (symbolParams.InitialMarginType == EnInitialMarginType.Value && symbol.ContractSize > 0)
            {
                var referencePrice = GetReferencePrice(client, symbol);
                if (referencePrice <= 0) continue;

                // Fixed-value margin divides notional by margin: price 1.1 × contract 100000 /
                // margin 1100 = 100 gives "1:100".
                int leverage = (int)Math.Round(referencePrice * symbol.ContractSize / symbolParams.InitialMargin);
                if (leverage > 0) return $"1:{leverage}";
            }
        }
        
        // Null when no pair has a cached symbol, usable parameters and a positive result.
        return null;
    }

    private static double GetReferencePrice(BriveTraClient client, Symbol symbol)
    {
        // Prefers the live tick's bid, then its ask, then the symbol's cached bid and ask; 0 makes
        // the caller skip this pair.
        var tick = client.MarketData.GetLatestTick(symbol.Id);

        if (tick != null)
        {
            if (tick.Bid > 0) return tick.Bid;
            if (tick.Ask > 0) return tick.Ask;
        }

        if (symbol.Bid > 0) return symbol.Bid;
        if (symbol.Ask > 0) return symbol.Ask;

        return 0d;
    }
}
