/*
 * Keeps at most one of its managed windows open at a time, through a single instance that is
 * created on first use. Each public Show method posts its work to the Avalonia UI thread. There it
 * checks the shared current-window reference: if a window is held, it brings that window forward
 * and stops. Otherwise it builds the requested window, records it with a display label, hooks
 * Closed to clear both fields, and shows it pinned to the main window. The trading-ticket paths
 * first merge their prices through the Market Watch lookup, then seed NewTradeWindow or
 * PartialTpSlWindow view models from a position or a pending order. A separate trailing-stop
 * prompt builds its own dialog outside this tracking.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Globalization;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Models.Market.Symbols;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.ViewModels.Window;
using GARVARIA.UI.Views;
using GARVARIA.UI.Views.ToolWindow;

namespace GARVARIA.UI.Services
{
    /// <summary>
    /// Every Show method follows the same order: check for an open window, build, record, hook
    /// Closed, then show. All shared state lives in the two instance fields below.
    /// </summary>
    public sealed class TradingWindowManager
    {
        /// <summary>
        /// Guards only the creation of the instance; the window fields are never read or written
        /// under this lock.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Assigned on the first read of Instance and never reset afterwards.
        /// </summary>
        private static TradingWindowManager? _instance;
        /// <summary>
        /// The one tracked window, or null when nothing is open. It is set before the window is
        /// shown, so a second Show call queued behind the first already sees it and raises it
        /// instead of opening a duplicate.
        /// </summary>
        private Window? _currentWindow;
        /// <summary>
        /// Label of the tracked window, kept in step with _currentWindow: every place that nulls
        /// the window also resets this to the empty string.
        /// </summary>
        private string _currentWindowType = "";

        /// <summary>
        /// Runs once, on the first read of Instance, so the symbol-tree cache is filled before any
        /// New Order window is built.
        /// </summary>
        private TradingWindowManager()
        {
            // Prewarm Market Watch symbol tree so New Order opens instantly even on the
            // very first use.
            NewTradeWindowViewModel.PrewarmSymbolTreeCache();
        }

        public static TradingWindowManager Instance
        {
            get
            {
                // The outer check skips the lock entirely once the instance exists.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Checked again inside the lock so that a thread which waited while
                        // another was constructing returns that instance instead of building a
                        // second one.
                        if (_instance == null)
                        {
                            _instance = new TradingWindowManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Checks if any window type is currently open
        /// </summary>
        public bool IsAnyWindowOpen()
        {
            // In the normal case the Closed handlers null this reference; the try below is a
            // second path that clears it.
            if (_currentWindow != null)
            {
                try
                {
                    // Check if window is still visible
                    var isVisible = _currentWindow.IsVisible;
                    // Any reference that survives the property read counts as open, whether or not
                    // the window is currently visible.
                    return true; // Window exists, consider it open
                }
                catch
                {
                    // Window was disposed
                    _currentWindow = null;
                    // Clearing both fields here lets the very next Show call open a fresh window.
                    _currentWindowType = "";
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the type/name of the currently open window
        /// </summary>
        public string GetCurrentWindowType()
        {
            // Going through IsAnyWindowOpen clears a stale reference first, so the label is empty
            // whenever no window is held.
            return IsAnyWindowOpen() ? _currentWindowType : "";
        }

        /// <summary>
        /// Bring the current window to front
        /// </summary>
        private void BringCurrentWindowToFront()
        {
            // Callers return right after this whether or not it succeeds, so a request made while
            // another window is open never opens its own window.
            if (_currentWindow != null)
            {
                try
                {
                    // Activate and bring to front
                    _currentWindow.Activate();
                    _currentWindow.BringIntoView();

                    // If window is minimized, restore it
                    if (_currentWindow.WindowState == WindowState.Minimized)
                    {
                        // Restores a minimized window to Normal so that it is actually visible
                        // after being raised.
                        _currentWindow.WindowState = WindowState.Normal;
                    }
                }
                catch
                {
                    // Window might have been disposed
                    _currentWindow = null;
                    // If any of these calls throws, tracking is dropped; this request still opens
                    // nothing, but the next Show request will build a new window.
                    _currentWindowType = "";
                }
            }
        }

        /// <summary>
        /// Opens the New Trade window on the UI thread if no other window is open
        /// </summary>
        public void ShowNewTradeWindow(string? symbolName = null, global::BriveTra.Core.Models.ValueObject.SymbolId symbolId = default, double bidPrice = 0, double askPrice = 0)
        {
            // Post returns at once and the lambda runs later on the UI thread. Callers on
            // background threads therefore get no result and cannot tell whether a window opened.
            Dispatcher.UIThread.Post(() =>
            {
                // When trading is not allowed, the request is dropped before the open-window
                // check, so an existing window is not brought forward either.
                if (!AuthenticationService.Instance.IsTradingAllowed)
                    return;

                // When a window is already open it keeps its own content; the symbol and prices of
                // this request are discarded.
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                (bidPrice, askPrice) = ResolveMarketWatchPrices(symbolName, symbolId, bidPrice, askPrice);
                // bidPrice and askPrice are now the captured parameters merged with Market Watch
                // data. Only the symbol-specific constructor below uses them.
                NewTradeWindow window;
                // Both a non-empty name and a valid id are needed. If either is missing, the
                // parameterless constructor runs and the resolved prices go unused.
                if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
                {
                    window = new NewTradeWindow(symbolName, symbolId, bidPrice, askPrice);
                }
                else
                {
                    window = new NewTradeWindow();
                }
                // Recorded before showing, which is what blocks a second request already queued on
                // the UI thread behind this one.
                _currentWindow = window;
                _currentWindowType = "New Order Window";

                // Clears tracking when the user closes the window, so the next Show call opens a
                // new window instead of raising this one.
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                // Shown only after the Closed hook is attached, so even an immediate close clears
                // tracking.
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Pending Order window on the UI thread if no other window is open
        /// </summary>
        public void ShowPendingOrderWindow(string? symbolName = null, global::BriveTra.Core.Models.ValueObject.SymbolId symbolId = default, double bidPrice = 0, double askPrice = 0)
        {
            // Same flow as ShowNewTradeWindow, including the trading-allowed gate and the choice
            // of constructor; only the order mode and the label differ.
            Dispatcher.UIThread.Post(() =>
            {
                if (!AuthenticationService.Instance.IsTradingAllowed)
                    return;

                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                (bidPrice, askPrice) = ResolveMarketWatchPrices(symbolName, symbolId, bidPrice, askPrice);
                // Built exactly as in ShowNewTradeWindow. Its view model is then switched to
                // PendingOrder before the window is recorded and shown, so it first appears in
                // that mode.
                NewTradeWindow window;
                if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
                {
                    window = new NewTradeWindow(symbolName, symbolId, bidPrice, askPrice);
                }
                else
                {
                    window = new NewTradeWindow();
                }
                // Set to PendingOrder mode
                window.ViewModel.OrderMode = OrderMode.PendingOrder;
                _currentWindow = window;
                // This label differs from the New Order path even though the window class is the
                // same.
                _currentWindowType = "Pending Order Window";

                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Market Execution window from chart (for new position)
        /// </summary>
        public void ShowMarketExecutionWindowFromChart(string? symbolName = null, global::BriveTra.Core.Models.ValueObject.SymbolId symbolId = default, double bidPrice = 0, double askPrice = 0)
        {
            // Chart entry point for a new position: same gate and constructor choice as
            // ShowNewTradeWindow, with the view model set to MarketExecution before the window is
            // shown.
            Dispatcher.UIThread.Post(() =>
            {
                if (!AuthenticationService.Instance.IsTradingAllowed)
                    return;

                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                (bidPrice, askPrice) = ResolveMarketWatchPrices(symbolName, symbolId, bidPrice, askPrice);
                NewTradeWindow window;
                if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
                {
                    window = new NewTradeWindow(symbolName, symbolId, bidPrice, askPrice);
                }
                else
                {
                    window = new NewTradeWindow();
                }
                // Set to MarketExecution mode
                window.ViewModel.OrderMode = OrderMode.MarketExecution;
                _currentWindow = window;
                // Shares its label with the positions-grid path below, so GetCurrentWindowType
                // cannot tell the two apart.
                _currentWindowType = "Market Execution Window";

                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Market Execution window from positions grid (for closing position)
        /// </summary>
        public void ShowMarketExecutionWindow(PositionViewModel position)
        {
            // Path from the positions grid for an existing position. Unlike the three methods
            // above, it does not check IsTradingAllowed.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                var tradeClient = BriveTraClientService.Instance.Client;
                // With no client, or with no cached symbol just below, the request is dropped: no
                // window opens and the caller gets no feedback.
                if (tradeClient == null) return;

                var symbol = tradeClient.MarketData.GetCachedSymbol(position.SymbolId);
                if (symbol == null) return;
                // A positive cached quote wins; a zero side falls back to the position's price.
                // For example, Bid 0 with a position price of 1.0850 gives a bid of 1.0850, while
                // a live Ask of 1.0852 is kept. The pair then serves only as the fallback for the
                // Market Watch lookup.
                double bidPrice = symbol.Bid > 0 ? symbol.Bid : position.Price;
                double askPrice = symbol.Ask > 0 ? symbol.Ask : position.Price;
                (bidPrice, askPrice) = ResolveMarketWatchPrices(position.Symbol, position.SymbolId, bidPrice, askPrice);

                // The position always supplies the name and id, so the symbol-specific constructor
                // is used.
                var window = new NewTradeWindow(position.Symbol, position.SymbolId, bidPrice, askPrice);
                // This uses the invariant culture, like the Partial TP/SL path. On a comma-decimal
                // locale, "0.10" therefore still reads as 0.1. Text that fails to parse becomes
                // 0.01 lots.
                var lotSize = double.TryParse(position.Volume, NumberStyles.Any, CultureInfo.InvariantCulture, out var vol) ? vol : 0.01;

                // Stop loss and take profit values of zero or below are passed as null, so a
                // position with no levels arrives with none set. Bid and ask are the resolved
                // pair, not the raw cached quotes.
                window.ViewModel.SetPositionForMarketExecution(
                    position.TicketNumber,  // Use the actual ticket number
                    position.Ticket,
                    position.Symbol,
                    position.SymbolId,
                    lotSize,
                    position.Price, // originalOpenPrice
                    position.Type, // originalTradeType
                    position.StopLossValue > 0 ? position.StopLossValue : null, // originalSl
                    position.TakeProfitValue > 0 ? position.TakeProfitValue : null, // originalTp
                    bidPrice, // bid
                    askPrice // ask
                );

                _currentWindow = window;
                _currentWindowType = "Market Execution Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Modify Pending Order window (with current order prices)
        /// </summary>
        public void ShowModifyPendingOrderWindow(PendingOrderViewModel order, double bidPrice, double askPrice)
        {
            // No client or cache lookup here: the bid and ask arguments are only the fallbacks
            // handed to the Market Watch lookup for the order's symbol.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                (bidPrice, askPrice) = ResolveMarketWatchPrices(order.Symbol, order.SymbolId, bidPrice, askPrice);
                var window = new NewTradeWindow(order.Symbol, order.SymbolId, bidPrice, askPrice);

                // Same invariant-culture parse as the position paths. NumberStyles.Any also
                // accepts group separators, so "1,000" reads as 1000, while null or unparseable
                // text gives 0.01.
                var lotSize = double.TryParse(order.Volume, NumberStyles.Any, CultureInfo.InvariantCulture, out var vol) ? vol : 0.01;

                // Stop loss and take profit are passed as they are here; the position paths
                // instead map non-positive levels to null. A comment equal to "-" is passed as
                // null.
                window.ViewModel.SetPendingOrderForModify(
                    order.Ticket,
                    order.Symbol,
                    order.SymbolId,
                    order.Type,
                    lotSize,
                    order.PriceValue, // Use current pending order price as fallback
                    order.StopLossValue,
                    order.TakeProfitValue,
                    order.Comment != "-" ? order.Comment : null,
                    bidPrice,  // Pass live Bid price
                    askPrice   // Pass live Ask price
                );

                _currentWindow = window;
                _currentWindowType = "Modify Pending Order Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Modify Position window (for open/running positions)
        /// </summary>
        public void ShowModifyPositionWindow(PositionViewModel position)
        {
            // Same lookup and drop rules as ShowMarketExecutionWindow: with no client or no cached
            // symbol, nothing opens.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }
                var tradeClient = BriveTraClientService.Instance.Client;
                if (tradeClient == null) return;

                var symbol = tradeClient.MarketData.GetCachedSymbol(position.SymbolId);
                if (symbol == null) return;
                // Same per-side fallback as above: a zero cached quote is replaced by the
                // position's open price.
                double bidPrice = symbol.Bid > 0 ? symbol.Bid : position.Price;
                double askPrice = symbol.Ask > 0 ? symbol.Ask : position.Price;
                (bidPrice, askPrice) = ResolveMarketWatchPrices(position.Symbol, position.SymbolId, bidPrice, askPrice);

                var window = new NewTradeWindow(position.Symbol, position.SymbolId, bidPrice, askPrice);

                var lotSize = double.TryParse(position.Volume, NumberStyles.Any, CultureInfo.InvariantCulture, out var vol) ? vol : 0.01;

                // The argument order differs from SetPositionForMarketExecution: the position type
                // comes last here, and there is no separate original-type slot.
                window.ViewModel.SetPositionForModify(
                    position.TicketNumber,  // Use the actual ticket number
                    position.Ticket,
                    position.Symbol,
                    position.SymbolId,
                    lotSize,
                    position.Price, // Use position's open price
                    position.StopLossValue > 0 ? position.StopLossValue : null,
                    position.TakeProfitValue > 0 ? position.TakeProfitValue : null,
                    bidPrice,  // Pass live Bid price
                    askPrice,  // Pass live Ask price
                    position.Type  // Pass position type (Buy/Sell)
                );

                _currentWindow = window;
                _currentWindowType = "Modify Position Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Partial TP/SL window for a position
        /// </summary>
        public void ShowPartialTpSlWindow(PositionViewModel position)
        {
            // Unlike the other position paths, a missing cached symbol does not stop this one;
            // both sides then fall back to the position's open price.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var tradeClient = BriveTraClientService.Instance.Client;
                if (tradeClient == null) return;

                var symbol = tradeClient.MarketData.GetCachedSymbol(position.SymbolId);
                // Digits come from the position itself, so no cached symbol is needed for them.
                var digits = position.SymbolDigits;
                double bidPrice = symbol != null && symbol.Bid > 0 ? symbol.Bid : position.Price;
                double askPrice = symbol != null && symbol.Ask > 0 ? symbol.Ask : position.Price;
                (bidPrice, askPrice) = ResolveMarketWatchPrices(position.Symbol, position.SymbolId, bidPrice, askPrice);

                var lotSize = double.TryParse(position.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var vol) ? vol : 0.01;
                // The ticket is converted to text and parsed back as a long; any value that does
                // not parse becomes 0.
                var ticket = long.TryParse(position.Ticket.ToString(), out var t) ? t : 0;

                // The view model receives this ticket number first and the parsed long second.
                var briveTraTicket = position.TicketNumber;

                var window = new PartialTpSlWindow(new PartialTpSlWindowViewModel(
                    briveTraTicket,
                    ticket,
                    position.Symbol,
                    position.SymbolId,
                    digits,
                    position.Type,
                    lotSize,
                    position.Price,
                    (position.StopLossValue is > 0 ? position.StopLossValue : null),
                    (position.TakeProfitValue is > 0 ? position.TakeProfitValue : null),
                    bidPrice,
                    askPrice
                ));

                _currentWindow = window;
                _currentWindowType = "Partial TP/SL Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Partial TP/SL window for a pending order
        /// </summary>
        public void ShowPartialTpSlWindow(PendingOrderViewModel order)
        {
            // Pending-order variant: a missing cached symbol is tolerated, and the order price
            // stands in for both sides.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var tradeClient = BriveTraClientService.Instance.Client;
                if (tradeClient == null) return;

                var symbol = tradeClient.MarketData.GetCachedSymbol(order.SymbolId);
                // Digits come from the cached symbol, or default to 5 when the symbol is not
                // cached.
                var digits = symbol?.Digits ?? 5;
                double bidPrice = symbol != null && symbol.Bid > 0 ? symbol.Bid : order.PriceValue;
                double askPrice = symbol != null && symbol.Ask > 0 ? symbol.Ask : order.PriceValue;
                (bidPrice, askPrice) = ResolveMarketWatchPrices(order.Symbol, order.SymbolId, bidPrice, askPrice);

                var lotSize = double.TryParse(order.Volume, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var vol) ? vol : 0.01;
                // Same round trip through text as the position variant; unparseable tickets become
                // 0.
                var ticket = long.TryParse(order.Ticket.ToString(), out var t) ? t : 0;

                // The order's Ticket fills the first slot directly and the second slot after
                // parsing. The side string is "Buy" or "Sell", taken from IsBuy.
                var window = new PartialTpSlWindow(new PartialTpSlWindowViewModel(
                    order.Ticket,
                    ticket,
                    order.Symbol,
                    order.SymbolId,
                    digits,
                    order.IsBuy ? "Buy" : "Sell",
                    lotSize,
                    order.PriceValue,
                    (order.StopLossValue is > 0 ? order.StopLossValue : null),
                    (order.TakeProfitValue is > 0 ? order.TakeProfitValue : null),
                    bidPrice,
                    askPrice
                ));

                _currentWindow = window;
                _currentWindowType = "Partial TP/SL Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Position Details window
        /// </summary>
        public void ShowPositionDetailsWindow(PositionViewModel position)
        {
            // The remaining Show methods need no client or price data; each applies the one-window
            // rule and the tracking pattern to a different window class.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                // The position view model is handed to the window directly, with no parsing or
                // price lookup.
                var window = new PositionDetailsWindow(position);
                _currentWindow = window;
                _currentWindowType = "Position Details Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the message identified by mailId under the same one-window rule; a second request
        /// for any mail only raises the open window.
        /// </summary>
        public void ShowEmailWindow(ulong mailId)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new EmailWindow(mailId);
                _currentWindow = window;
                _currentWindowType = "Email Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the About window
        /// </summary>
        public void ShowAboutWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new AboutWindow();
                _currentWindow = window;
                _currentWindowType = "About Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Task Manager as DaltaVex performance monitor window
        /// </summary>
        public void ShowTaskManagerWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new TaskManagerWindow();
                _currentWindow = window;
                // This label does not match the class name; it is what GetCurrentWindowType
                // reports while this window is open.
                _currentWindowType = "Monitoring VertexPro Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Hot Keys settings window
        /// </summary>
        public void ShowHotKeysWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new HotKeysWindow();
                _currentWindow = window;
                _currentWindowType = "Hot Keys Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Active Devices window
        /// </summary>
        public void ShowDevicesWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new DevicesWindow();
                _currentWindow = window;
                _currentWindowType = "Active Devices Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the User Profile window
        /// </summary>
        public void ShowUserProfileWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new UserProfileWindow();
                _currentWindow = window;
                _currentWindowType = "User Profile Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Forex Calculator window
        /// </summary>
        public void ShowForexCalculatorWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new ForexCalculatorWindow();
                _currentWindow = window;
                _currentWindowType = "Forex Calculator Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the User Search window
        /// </summary>
        public void ShowUserSearchWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new UserSearchWindow();
                _currentWindow = window;
                _currentWindowType = "User Search Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Calculator window
        /// </summary>
        public void ShowCalculatorWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new CalculatorWindow();
                _currentWindow = window;
                _currentWindowType = "Calculator Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Sound Settings window
        /// </summary>
        public void ShowSoundSettingsWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new SoundSettingsWindow();
                _currentWindow = window;
                _currentWindowType = "Sound Settings Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Opens the Symbol Specification window
        /// </summary>
        public void ShowSymbolSpecificationWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                // Opened with no arguments, unlike the trading paths, so it starts without any
                // symbol preselected by this class.
                var window = new SymbolSpecificationWindow();
                _currentWindow = window;
                _currentWindowType = "Symbol Specification Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Same check, build, record and show sequence as the windows above, applied to the
        /// template manager.
        /// </summary>
        public void ShowTemplateManagerWindow()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsAnyWindowOpen())
                {
                    BringCurrentWindowToFront();
                    return;
                }

                var window = new TemplateManagerWindow();
                _currentWindow = window;
                _currentWindowType = "Template Manager Window";
                window.Closed += (sender, args) =>
                {
                    _currentWindow = null;
                    _currentWindowType = "";
                };
                WindowPinningHelper.ShowPinnedToMain(window);
            });
        }

        /// <summary>
        /// Prompts the user to enter a custom trailing stop distance.
        /// onAccept is called on the UI thread with the entered points value if OK is pressed.
        /// </summary>
        public void ShowTrailingStopCustomDialog(string symbolLabel, int currentPoints, Action<int> onAccept, int minPoints = 0)
        {
            // Marshal the whole dialog lifecycle onto the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // The try covers only building and showing the dialog. The button handlers run
                // later, outside it, so an exception thrown from onAccept is not caught here.
                try
                {
                    // Null when the application lifetime is not a classic desktop one; the dialog
                    // is then shown without an owner further down.
                    var owner = ResolveMainWindow();

                    // Accepts 1 to 100000 in whole steps; a currentPoints of zero or below starts
                    // the box at 15 points.
                    var pointsBox = new NumericUpDown
                    {
                        Minimum = 1,
                        Maximum = 100000,
                        Increment = 1,
                        Value = currentPoints > 0 ? currentPoints : 15,
                        FormatString = "0",
                        Margin = new Thickness(0, 4, 0, 0),
                        HorizontalContentAlignment = HorizontalAlignment.Left
                    };

                    // IsDefault lets Enter trigger OK while the number box has focus.
                    var okButton = new Button
                    {
                        Content = "OK",
                        MinWidth = 84,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        IsDefault = true
                    };

                    // IsCancel maps Escape to this button, which only closes the dialog.
                    var cancelButton = new Button
                    {
                        Content = "Cancel",
                        MinWidth = 84,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        IsCancel = true
                    };

                    var buttonsPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Margin = new Thickness(0, 18, 0, 0)
                    };
                    // Cancel is added first so that OK sits at the right edge of the right-aligned
                    // row.
                    buttonsPanel.Children.Add(cancelButton);
                    buttonsPanel.Children.Add(okButton);

                    // minPoints is used only in this message; an empty symbolLabel reads as "this
                    // symbol".
                    var infoText = new TextBlock
                    {
                        Text = $"A Trailing Stop allows the Stop Loss level to be adjusted automatically as the market moves. For {(string.IsNullOrEmpty(symbolLabel) ? "this symbol" : symbolLabel)}, " +
                               $"the minimum Trailing Stop level that can be set is {minPoints} points.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ChartContextMenuFactory.ForegroundBrush,
                        FontSize = 9,
                        FontWeight = FontWeight.Medium,
                        Margin = new Thickness(0, 0, 0, 8)
                    };

                    var label = new TextBlock
                    {
                        Text = string.IsNullOrEmpty(symbolLabel) ? "Trailing Stop distance (points):" : $"Trailing Stop for {symbolLabel} (points):",
                        FontWeight = FontWeight.Medium,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ChartContextMenuFactory.ForegroundBrush,
                        FontSize = 9
                    };

                    var content = new StackPanel
                    {
                        Margin = new Thickness(12),
                        Spacing = 4,
                        Children =
                        {
                            infoText,
                            label,
                            pointsBox,
                            buttonsPanel
                        }
                    };

                    var border = new Border
                    {
                        Background = ChartContextMenuFactory.BackgroundBrush,
                        BorderBrush = ChartContextMenuFactory.BorderBrushColor,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Child = content
                    };

                    // This dialog is never stored in _currentWindow, so it neither blocks nor is
                    // blocked by the one-window rule.
                    var dialog = new Window
                    {
                        Title = "Custom Trailing Stop",
                        Content = border,
                        Width = 360,
                        SizeToContent = SizeToContent.Height,
                        CanResize = false,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInTaskbar = false,
                        Background = ChartContextMenuFactory.BackgroundBrush,
                        Foreground = ChartContextMenuFactory.ForegroundBrush,
                        FontFamily = new FontFamily("Manrope"),
                        FontSize = 9,
                        FontWeight = FontWeight.Medium
                    };

                    // Cancel only closes the dialog; onAccept is not called.
                    cancelButton.Click += (_, _) => dialog.Close();
                    okButton.Click += (_, _) =>
                    {
                        // Value is a nullable decimal, so a cleared box gives 0. Math.Round uses
                        // banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
                        int points = (int)Math.Round(pointsBox.Value ?? 0);
                        // Zero means no usable entry: the callback is skipped, but the dialog
                        // still closes.
                        if (points > 0)
                            onAccept(points);
                        dialog.Close();
                    };

                    // With an owner, the dialog is modal to the main window and centered on it;
                    // without one, it opens as an ordinary window.
                    if (owner != null)
                        dialog.ShowDialog(owner);
                    else
                        dialog.Show();
                }
                catch (Exception)
                {
                    // Swallow UI errors to avoid destabilizing the trading pipeline.
                }
            });
        }

        /// <summary>The main window of the desktop application, if any.</summary>
        private static Window? ResolveMainWindow()
        {
            // Returns null under other lifetimes, and also while the desktop lifetime has no main
            // window assigned.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                return desktop.MainWindow;
            return null;
        }

        /// <summary>
        /// Reduces the lookup's three results to bid and ask. The fallbacks are whatever the caller
        /// already had, such as cached quotes, the position price or caller-supplied prices.
        /// </summary>
        private static (double Bid, double Ask) ResolveMarketWatchPrices(string? symbolName, global::BriveTra.Core.Models.ValueObject.SymbolId symbolId, double fallbackBid, double fallbackAsk)
        {
            var (bid, ask, _) = MarketWatchPriceLookup.GetPrices(symbolName, symbolId, fallbackBid, fallbackAsk);
            return (bid, ask);
        }

        /// <summary>
        /// Manually closes the current window
        /// </summary>
        public void CloseCurrentWindow()
        {
            if (_currentWindow != null)
            {
                try
                {
                    // Close raises Closed, whose handler already clears both fields.
                    _currentWindow.Close();
                }
                catch
                {
                    // Ignore errors when closing
                }
                // Cleared again regardless, so tracking resets even when Close throws.
                _currentWindow = null;
                _currentWindowType = "";
            }
        }

        /// <summary>
        /// Closes all tracked windows (for shutdown)
        /// </summary>
        public void CloseAllWindows()
        {
            // Call CloseCurrentWindow to reuse the logic
            CloseCurrentWindow();
        }
    }
}
