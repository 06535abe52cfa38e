/*
 * Decides whether a trade operation on a symbol may go ahead and, when it may not, alerts the
 * user. Validate is the plain check: it asks TradabilityGuard about opening or closing rules and
 * turns a refusal into a title and a localized message. EnsureAllowedAsync runs earlier gates
 * first, in order: offline state, account trading permission, non-positive equity for opening
 * operations, and market hours. Validate itself comes last. Each refusal plays an alarm sound and
 * posts an error toast on the UI thread. All but the trading-permission gate also write a journal
 * warning before returning false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using BriveTra.Core.Enums;
using BriveTra.Core.Interfaces.Repositories;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;

namespace GARVARIA.UI.Services.Trading
{
    public sealed class TradeRequestValidator : ITradeRequestValidator
    {
        /// <summary>
        /// The shared instance binds to SymbolRepository.Instance; the public constructor lets
        /// another repository be injected.
        /// </summary>
        private static readonly Lazy<TradeRequestValidator> _instance =
            new Lazy<TradeRequestValidator>(() => new TradeRequestValidator(SymbolRepository.Instance));

        private readonly ISymbolRepository _symbols;

        public TradeRequestValidator(ISymbolRepository symbols)
        {
            _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
        }

        public static TradeRequestValidator Instance => _instance.Value;

        public TradeValidationResult Validate(
            SymbolId symbolId,
            TradeOperation operation,
            double volume = 0,
            DateTime? utcNow = null)
        {
            SymbolTradabilityResult guard;
            if (IsOpeningOperation(operation))
            {
                // Opening checks need a volume, so when none is given (0 or less) a probe volume
                // of 1 is used and volume limits are judged against 1.
                double probeVolume = volume > 0 ? volume : 1;
                guard = TradabilityGuard.CheckOpen(_symbols, symbolId, probeVolume, ToSide(operation));
            }
            else
            {
                // Closing-type operations skip volume and side and are judged only by CheckClose,
                // with utcNow passed through, or null when omitted.
                guard = TradabilityGuard.CheckClose(_symbols, symbolId, utcNow);
            }

            if (guard.IsAllowed)
                return TradeValidationResult.Allow();

            string opLabel = LabelFor(operation);
            // Describe's message is the fallback text used when no translation exists for this
            // reason.
            string technicalMessage = TradabilityGuard.Describe(guard.Reason, opLabel).Message;
            string title = TitleFor(guard.Reason);
            string localized = LocalizeMessage(guard.Reason, opLabel, technicalMessage);

            // The title comes from TitleFor's fixed strings, not from the localization table.
            return new TradeValidationResult(false, guard.Reason, title, localized);
        }

        public async Task<bool> EnsureAllowedAsync(
            SymbolId symbolId,
            TradeOperation operation,
            double volume = 0,
            string? symbolNameHint = null,
            bool showDialog = true)
        {
            try
            {
                try
                {
                    // Offline covers both the network kill switch and a disconnected status bar;
                    // this gate runs before all the others.
                    bool offline = BriveTra.Infrastructure.Network.NetworkKillSwitch.IsEngaged
                                   || StatusBarStateAccessor.IsDisconnected;
                    if (offline)
                    {
                        string offName = symbolNameHint ?? _symbols.Get(symbolId)?.Name ?? "symbol";
                        string offLabel = LabelFor(operation);
                        PlayAlarm(EnTradabilityReason.TradingDisabled);
                        Notify("Platform Offline",
                               $"You are not connected to the broker. {offLabel} for {offName} cannot be sent.",
                               offLabel, showDialog: false);
                    try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Warning, $"BLOCKED {offLabel} ({offName}): platform is offline (kill switch / disconnected)."); } catch { }
                        return false;
                    }
                }
                catch
                {
                }

                try
                {
                    // Account-level permission is checked before any symbol rule, and this refusal
                    // is toasted but not journaled.
                    if (!GARVARIA.Infrastructure.Services.AuthenticationService.Instance.IsTradingAllowed)
                    {
                        PlayAlarm(EnTradabilityReason.TradingDisabled);
                        string tdName = symbolNameHint ?? _symbols.Get(symbolId)?.Name ?? "symbol";
                        string tdLabel = LabelFor(operation);
                        Notify("Trade Disabled",
                               $"Trading is not allowed for this account ({tdName}).",
                               tdLabel, showDialog: true);
                        return false;
                    }
                }
                catch
                {
                }

                // Only operations that IsOpeningOperation accepts are blocked by equity, so closes
                // and deletions remain possible on an account with zero or negative equity.
                if (IsOpeningOperation(operation))
                {
                    try
                    {
                        double equity = BriveTra.Account.Balance.BalanceService.Instance.GetAccountEquity();
                        // NaN means equity is unknown and lets the request continue; e.g. equity
                        // -12.5 blocks with "EURUSD: account equity is -12.5. Opening new
                        // positions is not allowed.".
                        if (!double.IsNaN(equity) && equity <= 0)
                        {
                            string opName  = symbolNameHint ?? _symbols.Get(symbolId)?.Name ?? "symbol";
                            string opLabel = LabelFor(operation);
                            PlayAlarm(EnTradabilityReason.InsufficientMargin);
                            Notify(TitleFor(EnTradabilityReason.InsufficientMargin),
                                   $"{opName}: account equity is {equity:0.##}. Opening new positions is not allowed.",
                                   opLabel, showDialog);
                        try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Warning, $"BLOCKED {opLabel} ({opName}): equity={equity:0.##} (non-positive)."); } catch { }
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // sym is null when no client is available, since Client is read with a
                    // null-conditional.
                    var sym = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData
                                   .GetCachedSymbol(symbolId);
                    var ms = MarketStatusService.Check(sym);
                    if (ms.IsClosed)
                    {
                        // The display name prefers the caller's hint, then the cached symbol, then
                        // the repository, with "symbol" as the last resort.
                        string mkName = symbolNameHint ?? sym?.Name ?? _symbols.Get(symbolId)?.Name ?? "symbol";
                        string mkLabel = LabelFor(operation);
                        // A blank reason from the status check falls back to a fixed text.
                        string mkReason = string.IsNullOrWhiteSpace(ms.Reason) ? "Market Is Close" : ms.Reason;
                        PlayAlarm(EnTradabilityReason.MarketClosed);
                        Notify(TitleFor(EnTradabilityReason.MarketClosed), $"{mkName}: {mkReason}",
                               mkLabel, showDialog);
                    try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Warning, $"BLOCKED {mkLabel} ({mkName}): {mkReason}"); } catch { }
                        return false;
                    }
                }
                catch
                {
                }


                // Validate runs last and without utcNow, so the guard's own rules decide only
                // after the platform-wide gates have passed.
                var r = Validate(symbolId, operation, volume);
                if (r.IsAllowed)
                    return true;

                string name = symbolNameHint ?? _symbols.Get(symbolId)?.Name ?? "symbol";
                PlayAlarm(r.Reason);
                Notify(r.Title, $"{name}: {r.Message}", LabelFor(operation), showDialog);
                    try { GARVARIA.Application.Journal.Journal.Add(GARVARIA.Domain.Journal.JournalSource.Warning, $"BLOCKED {LabelFor(operation)} ({name}): {r.Message}"); } catch { }
                await Task.CompletedTask;
                return false;
            }
            catch
            {
                // An exception outside the per-gate try blocks makes the method return true; each
                // gate's own catch likewise just skips that gate.
                return true;
            }
        }

        /// <summary>
        /// ModifyPending, Inverse, Double and Hedge count as opening operations, so they get
        /// CheckOpen and the equity gate.
        /// </summary>
        private static bool IsOpeningOperation(TradeOperation op)
        {
            switch (op)
            {
                case TradeOperation.OpenBuy:
                case TradeOperation.OpenSell:
                case TradeOperation.CreatePendingBuy:
                case TradeOperation.CreatePendingSell:
                case TradeOperation.ModifyPending:
                case TradeOperation.Inverse:
                case TradeOperation.Double:
                case TradeOperation.Hedge:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only OpenSell and CreatePendingSell map to Sell; every other opening operation,
        /// including Inverse and Hedge, is checked as Buy.
        /// </summary>
        private static EnSideType ToSide(TradeOperation op)
        {
            switch (op)
            {
                case TradeOperation.OpenSell:
                case TradeOperation.CreatePendingSell:
                    return EnSideType.Sell;
                default:
                    return EnSideType.Buy;
            }
        }

        /// <summary>
        /// Labels feed toast titles and journal lines; unlisted operations show their enum name.
        /// </summary>
        private static string LabelFor(TradeOperation op)
        {
            switch (op)
            {
                case TradeOperation.OpenBuy: return "Buy";
                case TradeOperation.OpenSell: return "Sell";
                case TradeOperation.Close: return "Close Position";
                case TradeOperation.PartialClose: return "Partial Close";
                case TradeOperation.ModifySLTP: return "Modify SL/TP";
                case TradeOperation.ClearStopLoss: return "Clear Stop Loss";
                case TradeOperation.ClearTakeProfit: return "Clear Take Profit";
                case TradeOperation.CreatePendingBuy: return "Buy Pending";
                case TradeOperation.CreatePendingSell: return "Sell Pending";
                case TradeOperation.ModifyPending: return "Modify Pending";
                case TradeOperation.DeletePending: return "Delete Pending";
                case TradeOperation.Inverse: return "Inverse Position";
                case TradeOperation.Double: return "Double Position";
                case TradeOperation.Hedge: return "Hedge Position";
                case TradeOperation.CloseByHedge: return "Close By Hedge";
                case TradeOperation.CloseAll: return "Close All Positions";
                case TradeOperation.ClosePositionsBySymbol: return "Close Positions By Symbol";
                case TradeOperation.DeletePendingBySymbol: return "Delete Pending By Symbol";
                default: return op.ToString();
            }
        }

        /// <summary>
        /// InsufficientMargin is titled "Insufficient Equity", which is also the title the equity
        /// gate shows; unlisted reasons become "Trade Rejected".
        /// </summary>
        private static string TitleFor(EnTradabilityReason reason)
        {
            switch (reason)
            {
                case EnTradabilityReason.MarketClosed: return "Market Is Closed";
                case EnTradabilityReason.TradingDisabled: return "Trading Disabled";
                case EnTradabilityReason.TradeModeSideDisabled: return "Side Not Allowed";
                case EnTradabilityReason.TradeModeCloseOnly: return "Only Closing Allowed";
                case EnTradabilityReason.SymbolNotFound: return "Symbol Not Available";
                case EnTradabilityReason.VolumeBelowMin: return "Volume Below Minimum";
                case EnTradabilityReason.VolumeAboveMax: return "Volume Above Maximum";
                case EnTradabilityReason.VolumeStepInvalid: return "Invalid Volume Step";
                case EnTradabilityReason.InvalidVolume: return "Invalid Volume";
                case EnTradabilityReason.InsufficientMargin: return "Insufficient Equity";
                default: return "Trade Rejected";
            }
        }

        /// <summary>
        /// Looks up "Trade.Validation." plus the reason name, e.g. "Trade.Validation.MarketClosed";
        /// a blank result or one equal to the key counts as untranslated, and lookup failures also
        /// fall back.
        /// </summary>
        private static string LocalizeMessage(EnTradabilityReason reason, string operation, string fallback)
        {
            try
            {
                string key = "Trade.Validation." + reason.ToString();
                string translated = LocalizationService.Instance.Translate(key);
                if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
                    return translated;
            }
            catch
            {
            }
            return fallback;
        }

        private static void PlayAlarm(EnTradabilityReason reason)
        {
            try
            {
                // A closed market has its own alarm; every other refusal shares the trade-blocked
                // sound.
                SoundType sound = reason == EnTradabilityReason.MarketClosed
                    ? SoundType.AlarmMarketClosed
                    : SoundType.AlarmTradeBlocked;
                SoundService.Instance.PlaySound(sound);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts to the UI thread so gates can call it from any thread; the toast title reads e.g.
        /// "Buy blocked - Market Is Closed".
        /// </summary>
        private static void Notify(string title, string message, string opLabel, bool showDialog)
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ToastService.Instance.ShowError(message, $"{opLabel} blocked - {title}");
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
