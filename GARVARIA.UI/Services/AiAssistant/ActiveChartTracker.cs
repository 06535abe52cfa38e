/*
 * Keeps one process-wide record of which chart symbol and timeframe the user is looking at, and
 * raises Changed when that pair or its display label changes. Refresh runs at construction and on
 * every active-window change from MdiChartService. It drops the handlers on the previously watched
 * view model and reads the active MDI chart, falling back to the legacy chart-tab service. It then
 * subscribes to the active window's view model and passes the result to Apply. Between window
 * switches, those view-model handlers push symbol and timeframe edits straight to Apply, the
 * single place that updates the properties and raises the event.
 */
using System;
using System.ComponentModel;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Chart;
using GARVARIA.UI.Controls;
using GARVARIA.UI.Views.ToolWindow;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Services.AiAssistant
{
    public sealed class ActiveChartTracker
    {
        private static readonly Lazy<ActiveChartTracker> _lazy = new(() => new ActiveChartTracker());
        public static ActiveChartTracker Instance => _lazy.Value;

        public string CurrentSymbol { get; private set; } = string.Empty;
        public int CurrentTimeframePeriod { get; private set; }
        public string CurrentTimeframeLabel { get; private set; } = string.Empty;
        /// <summary>
        /// Display text: empty when there is no symbol, the bare symbol when the timeframe has no
        /// label, otherwise symbol and timeframe label joined by a middle dot.
        /// </summary>
        public string CurrentLabel { get; private set; } = string.Empty;

        /// <summary>
        /// Raised on the UI thread, and only when Apply sees a different symbol, period or label.
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>
        /// At most one of these two is set at a time, because each Refresh clears both before
        /// hooking the active window's view model.
        /// </summary>
        private ChartTabViewModel? _legacyVm;
        private StockChartViewModel? _stockVm;
        private ActiveChartTracker()
        {
                        // If the MDI service fails here the tracker is still built, but then only
                        // explicit Refresh calls update it.
                        try
            {
                MdiChartService.Instance.ActiveWindowChanged += (_, _) => Refresh();
            }
            catch (Exception)
            {
            }
            Refresh();
        }

        public void Refresh()
        {
            try
            {
                // Unhooking first keeps a previously active view model from pushing its symbol
                // into Apply after another window has taken focus.
                UnhookCurrentVm();

                var info = MdiChartService.Instance.GetActiveChartSymbolInfo();
                string symbol;
                int period;
                // The MDI tuple counts only when its first item holds a symbol; its third item is
                // taken as the timeframe period.
                if (info is { } active && !string.IsNullOrEmpty(active.Item1))
                {
                    symbol = active.Item1;
                    period = active.Item3;
                }
                else
                {
                    var legacy = ChartTabService.Instance.GetActiveChartTab();
                    if (legacy != null && !string.IsNullOrEmpty(legacy.SymbolName))
                    {
                        symbol = legacy.SymbolName;
                        period = legacy.Timeframe;
                    }
                    else
                    {
                        Apply(string.Empty, 0);
                        return;
                    }
                }

                // HookActiveVm reads the MDI active window on its own, whichever source supplied
                // the symbol and period above.
                HookActiveVm();
                Apply(symbol, period);
            }
            catch (Exception)
            {
                // Any failure while reading the sources resets the tracker to the empty state
                // rather than keeping stale values.
                Apply(string.Empty, 0);
            }
        }

        private void HookActiveVm()
        {
            try
            {
                var window = MdiChartService.Instance.GetActiveWindow();
                if (window == null) return;

                // Only these two view-model types are watched; any other window content leaves
                // both fields null.
                if (window.Content is ChartView cv && cv.DataContext is ChartTabViewModel legacyVm)
                {
                    _legacyVm = legacyVm;
                    legacyVm.PropertyChanged += OnLegacyPropertyChanged;
                }
                else if (window.Content is StockChartView sv && sv.DataContext is StockChartViewModel stockVm)
                {
                    _stockVm = stockVm;
                    stockVm.OnTimeframeChanged += OnStockTimeframeChanged;
                    stockVm.PropertyChanged += OnStockPropertyChanged;
                }
            }
            catch (Exception)
            {
            }
        }

        private void UnhookCurrentVm()
        {
            try
            {
                if (_legacyVm != null)
                {
                    _legacyVm.PropertyChanged -= OnLegacyPropertyChanged;
                    _legacyVm = null;
                }
                if (_stockVm != null)
                {
                    _stockVm.OnTimeframeChanged -= OnStockTimeframeChanged;
                    _stockVm.PropertyChanged -= OnStockPropertyChanged;
                    _stockVm = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reacts only to timeframe and symbol changes; every other property notification from the
        /// legacy view model is ignored.
        /// </summary>
        private void OnLegacyPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ChartTabViewModel.Timeframe) &&
                e.PropertyName != nameof(ChartTabViewModel.SymbolName))
                return;
            if (_legacyVm == null) return;
            Apply(_legacyVm.SymbolName ?? string.Empty, _legacyVm.Timeframe);
        }

        private void OnStockPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Symbol changes arrive as property notifications while timeframe changes come through
            // OnTimeframeChanged, so here CurrentPeriod is read and there the new period comes
            // from the event argument.
            if (e.PropertyName != nameof(StockChartViewModel.Symbol)) return;
            if (_stockVm == null) return;
            Apply(_stockVm.Symbol ?? string.Empty, _stockVm.CurrentPeriod);
        }

        private void OnStockTimeframeChanged(int newPeriod)
        {
            if (_stockVm == null) return;
            Apply(_stockVm.Symbol ?? string.Empty, newPeriod);
        }

        private void Apply(string symbol, int timeframePeriod)
        {
            // A period of zero or less gets no label, so the label falls back to the bare symbol;
            // e.g. ("EURUSD", 0) gives label "EURUSD" and an empty timeframe label.
            string tfLabel = timeframePeriod > 0
                ? GARVARIA.UI.StockModels.TimeframeRegistry.GetLabel(timeframePeriod)
                : string.Empty;

            string label = string.IsNullOrEmpty(symbol)
                ? string.Empty
                : string.IsNullOrEmpty(tfLabel)
                    ? symbol
                    : $"{symbol} · {tfLabel}";

            // Skipping unchanged values keeps repeated Refresh calls and duplicate notifications
            // from raising Changed again.
            if (symbol == CurrentSymbol &&
                timeframePeriod == CurrentTimeframePeriod &&
                label == CurrentLabel)
                return;

            CurrentSymbol = symbol;
            CurrentTimeframePeriod = timeframePeriod;
            CurrentTimeframeLabel = tfLabel;
            CurrentLabel = label;

            try
            {
                // Handlers run inline when already on the UI thread and are posted there
                // otherwise, so subscribers can touch controls directly.
                if (Dispatcher.UIThread.CheckAccess())
                    Changed?.Invoke(this, EventArgs.Empty);
                else
                    Dispatcher.UIThread.Post(() => Changed?.Invoke(this, EventArgs.Empty));
            }
            catch
            {
            }
        }
    }
}
