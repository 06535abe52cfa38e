using System;
using System.Threading.Tasks;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.MessageWindow;

namespace GARVARIA.UI.Services
{
    /// <summary>
    /// Validates trade volumes against broker rules before any request is sent.
    /// Invalid volumes are never auto-adjusted — the trade is blocked and the user is informed.
    /// </summary>
    public static class VolumeGuard
    {
        /// <summary>
        /// Message is null whenever IsValid is true.
        /// </summary>
        public readonly struct ValidationResult
        {
            public ValidationResult(bool ok, string message)
            {
                IsValid = ok;
                Message = message;
            }

            public bool IsValid { get; }
            public bool IsInvalid => !IsValid;
            public string Message { get; }
        }

        /// <summary>
        /// Returns whether the given volume is allowed for the symbol, with an
        /// appropriate message when it is not. Lot-size rules come from the broker
        /// (MinQuantity / MaxQuantity / MaxQuantityIsEnabled). The notional check uses
        /// volume * ContractSize against MaxQuantity.
        /// When broker parameters are not available, the trade is allowed through.
        /// </summary>
        public static ValidationResult Validate(SymbolId symbolId, double volume, string symbolNameHint = null)
        {
            try
            {
                // Zero and negative volumes are rejected before any broker data is read.
                if (volume <= 0)
                {
                    return new ValidationResult(false, $"Invalid volume: {volume}. Volume must be greater than 0.");
                }

                BriveTra.Client.TradeClient.BriveTraClient client = BriveTraClientService.Instance.Client;
                // With no client there are no limits to check, so the volume passes.
                if (client == null)
                {
                    return new ValidationResult(true, null);
                }

                SymbolParameters accountSymbolData = client.Account.GetCachedSymbolParameters(symbolId);
                Symbol symbol = client.MarketData.GetCachedSymbol(symbolId);
                // Messages use the caller's hint first, then the cached symbol name, then a
                // generic word.
                string symbolName = symbolNameHint ?? symbol?.Name ?? "symbol";

                if (accountSymbolData == null)
                {
                    // Broker has not exposed symbol parameters.
                    // Allow the trade rather than blocking it outright.
                    return new ValidationResult(true, null);
                }

                double minQuantity = accountSymbolData.MinimumAmountPerDeal;
                double maxQuantity = accountSymbolData.MaximumAmountPerDeal;

                // A limit of zero or less turns that bound off.
                if (minQuantity > 0 && volume < minQuantity)
                {
                    // Limits are shown with two decimals, and the volume is shown as given.
                    return new ValidationResult(false,
                        $"Invalid volume for {symbolName}: {volume} is below the minimum allowed lot size " +
                        $"({minQuantity:F2}) set by the broker.");
                }

                if (maxQuantity > 0 && volume > maxQuantity)
                {
                    return new ValidationResult(false,
                        $"Invalid volume for {symbolName}: {volume} exceeds the maximum allowed lot size " +
                        $"({maxQuantity:F2}) set by the broker.");
                }

                // Example: 2 lots with ContractSize 100000 gives a notional of 200000, which is
                // blocked when MaxQuantity is 150000. This check is skipped when the symbol is not
                // cached.
                if (accountSymbolData.MaxQuantityIsEnabled && accountSymbolData.MaxQuantity > 0 && symbol != null)
                {
                    double notional = volume * symbol.ContractSize;
                    if (notional > accountSymbolData.MaxQuantity)
                    {
                        return new ValidationResult(false,
                            $"Invalid volume for {symbolName}: notional ({notional:F2}) exceeds Max Quantity " +
                            $"({accountSymbolData.MaxQuantity:F2}) set by the broker.");
                    }
                }

                return new ValidationResult(true, null);
            }
            catch
            {
                // On any unexpected error, do not block the order — let the server decide.
                return new ValidationResult(true, null);
            }
        }

        /// <summary>
        /// Convenience helper used at order entry. If the volume is invalid, an audible
        /// error, a journal entry and (optionally) a visible dialog are produced, and the
        /// caller should abort the trade.
        /// </summary>
        public static async Task<bool> IsInvalidAsync(
            SymbolId symbolId,
            double volume,
            string operationLabel = null,
            bool showDialog = true,
            string symbolNameHint = null)
        {
            // Returns true when the caller must abort the trade.
            ValidationResult result = Validate(symbolId, volume, symbolNameHint);
            if (result.IsValid)
            {
                return false;
            }

            // Falls back to this text when the message is null.
            string message = result.Message ?? "Invalid volume";
            // A blank label becomes "Order", giving "❌ Order blocked: …".
            string label = string.IsNullOrWhiteSpace(operationLabel) ? "Order" : operationLabel;

            // Each side effect is wrapped on its own, so a failing sound or journal call does not
            // stop the dialog or the true result.
            try { SoundService.Instance.PlaySound(SoundType.Error); } catch { }
            try { Journal.Add(JournalSource.Error, $"❌ {label} blocked: {message}"); } catch { }

            if (showDialog)
            {
                // The dialog is awaited, so the method returns only after ShowAsync completes.
                try { await UltraErrorWindow.ShowAsync(message, "Invalid Volume", null); } catch { }
            }

            return true;
        }
    }
}
