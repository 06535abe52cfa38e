/*
 * Sizes DataGrid columns to their content and then turns those sizes into proportional star
 * widths. Each grid gets one AutoSizeState, held weakly so it lives only as long as the grid.
 * Apply subscribes to the ItemsSource collection and to each row's PropertyChanged, and records
 * the longest text seen per column. When a recorded length grows, it queues a two-stage dispatcher
 * pass. The first stage sets visible columns to Auto and invalidates measure. The second stage
 * reads ActualWidth and converts each column to a star width with a matching MinWidth. Detaching
 * from the visual tree unsubscribes but keeps the grid enabled, so reattaching resubscribes.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GARVARIA.UI.Helpers;

/// <summary>
/// Column sizing for Avalonia DataGrids.
/// Sizes every visible column to its content, then spreads the spare width proportionally.
/// </summary>
public static class DataGridAutoSizeHelper
{
    /// <summary>
    /// Keyed weakly by grid, so calling Apply again on the same grid reuses one state and does not
    /// attach a second set of handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, AutoSizeState> States = new();
    private static readonly DataGridLength AutoWidth = new(1, DataGridLengthUnitType.Auto);

    public static void Apply(DataGrid dataGrid)
    {
        if (dataGrid == null)
        {
            return;
        }

        // The state is created on the first call for a grid; its constructor subscribes to attach
        // and detach exactly once per grid.
        var state = States.GetValue(dataGrid, grid => new AutoSizeState(grid));
        state.Apply();
    }

    public static void Disable(DataGrid dataGrid)
    {
        if (dataGrid != null && States.TryGetValue(dataGrid, out var state))
        {
            state.Disable();
        }
    }

    /// <summary>
    /// The root is tested separately because the descendant enumeration starts below it; a null
    /// filter includes every grid.
    /// </summary>
    public static void ApplyToDescendants(Control root, Func<DataGrid, bool> include = null)
    {
        if (root is DataGrid rootGrid && (include == null || include(rootGrid)))
        {
            Apply(rootGrid);
        }

        foreach (var grid in root.GetLogicalDescendants().OfType<DataGrid>())
        {
            if (include == null || include(grid))
            {
                Apply(grid);
            }
        }
    }

    private sealed class AutoSizeState
    {
        private readonly DataGrid _grid;
        /// <summary>
        /// Entries only ever increase: Reset, removals, shorter values and Disable never lower
        /// them, so shrinking content does not trigger a new measure.
        /// </summary>
        private readonly Dictionary<DataGridColumn, int> _maxTextLengths = new();
        private readonly HashSet<INotifyPropertyChanged> _observedItems = new();
        private INotifyCollectionChanged _observedCollection;
        private bool _isEnabled;
        /// <summary>
        /// Coalesces several triggers into one queued pass until that pass clears the flag.
        /// </summary>
        private bool _measurePending;

        public AutoSizeState(DataGrid grid)
        {
            _grid = grid;
            // These handlers stay attached for the grid's lifetime, so a detached and reattached
            // grid re-runs Apply while it is enabled.
            _grid.AttachedToVisualTree += OnAttached;
            _grid.DetachedFromVisualTree += OnDetached;
        }

        /// <summary>
        /// The source is connected before lengths are captured, so later changes are observed; a
        /// measure is scheduled even when no length grew.
        /// </summary>
        public void Apply()
        {
            _isEnabled = true;
            ConnectItemsSource();
            CaptureCurrentTextLengths();
            ScheduleMeasure();
        }

        /// <summary>
        /// Clearing the flags here makes any already-queued callback exit on its _isEnabled check.
        /// </summary>
        public void Disable()
        {
            _isEnabled = false;
            _measurePending = false;
            DisconnectItemsSource();
        }

        private void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            if (_isEnabled)
            {
                Apply();
            }
        }

        private void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            DisconnectItemsSource();
            _measurePending = false;
        }

        /// <summary>
        /// The method returns early only for the same non-null notifying collection. For a null or
        /// non-notifying source it always unsubscribes and rescans every item.
        /// </summary>
        private void ConnectItemsSource()
        {
            var collection = _grid.ItemsSource as INotifyCollectionChanged;
            if (collection != null && ReferenceEquals(collection, _observedCollection))
            {
                return;
            }

            DisconnectItemsSource();

            _observedCollection = collection;
            if (_observedCollection != null)
            {
                _observedCollection.CollectionChanged += OnCollectionChanged;
            }

            // Rows are observed even when the list itself cannot notify, so edits to individual
            // rows still trigger resizing.
            if (_grid.ItemsSource != null)
            {
                foreach (var item in _grid.ItemsSource)
                {
                    ObserveItem(item);
                }
            }
        }

        private void DisconnectItemsSource()
        {
            if (_observedCollection != null)
            {
                _observedCollection.CollectionChanged -= OnCollectionChanged;
                _observedCollection = null;
            }

            foreach (var item in _observedItems)
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            _observedItems.Clear();
        }

        /// <summary>
        /// Removals are unsubscribed first; on Reset every row observer is dropped and the current
        /// source is rescanned. Only growth from new or rescanned rows schedules a measure.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<INotifyPropertyChanged>())
                {
                    if (_observedItems.Remove(item))
                    {
                        item.PropertyChanged -= OnItemPropertyChanged;
                    }
                }
            }

            var changed = false;
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var item in _observedItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
                _observedItems.Clear();

                if (_grid.ItemsSource != null)
                {
                    foreach (var item in _grid.ItemsSource)
                    {
                        ObserveItem(item);
                        changed |= CaptureItemTextLengths(item);
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    ObserveItem(item);
                    changed |= CaptureItemTextLengths(item);
                }
            }

            if (changed)
            {
                ScheduleMeasure();
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a row already tracked, so each notifier is subscribed at
        /// most once; rows that do not notify are skipped.
        /// </summary>
        private void ObserveItem(object item)
        {
            if (item is not INotifyPropertyChanged notifier || !_observedItems.Add(notifier))
            {
                return;
            }

            notifier.PropertyChanged += OnItemPropertyChanged;
        }

        /// <summary>
        /// The property name narrows the check to matching columns; a null or blank name checks
        /// every column.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender != null && CaptureItemTextLengths(sender, e.PropertyName))
            {
                ScheduleMeasure();
            }
        }

        private void CaptureCurrentTextLengths()
        {
            foreach (var column in _grid.Columns)
            {
                // Header text counts too, e.g. header "Price" raises an empty entry to 5.
                _maxTextLengths[column] = Math.Max(
                    _maxTextLengths.GetValueOrDefault(column),
                    column.Header?.ToString()?.Length ?? 0);
            }

            if (_grid.ItemsSource == null)
            {
                return;
            }

            foreach (var item in _grid.ItemsSource)
            {
                CaptureItemTextLengths(item);
            }
        }

        /// <summary>
        /// SortMemberPath is used as a plain property name on the row's runtime type; a missing
        /// property counts as length 0. For example, a value whose text is 6 characters against a
        /// stored 5 stores 6 and returns true.
        /// </summary>
        private bool CaptureItemTextLengths(object item, string changedProperty = null)
        {
            var changed = false;
            foreach (var column in _grid.Columns)
            {
                var memberPath = column.SortMemberPath;
                if (string.IsNullOrWhiteSpace(memberPath))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(changedProperty)
                    && !string.Equals(memberPath, changedProperty, StringComparison.Ordinal))
                {
                    continue;
                }

                var value = item.GetType().GetProperty(memberPath)?.GetValue(item);
                var textLength = value?.ToString()?.Length ?? 0;
                // A length equal to the stored maximum is not a change, so no measure is queued
                // for it.
                if (textLength <= _maxTextLengths.GetValueOrDefault(column))
                {
                    continue;
                }

                _maxTextLengths[column] = textLength;
                changed = true;
            }

            return changed;
        }

        private void ScheduleMeasure()
        {
            if (_measurePending)
            {
                return;
            }

            _measurePending = true;
            // Loaded priority lets pending layout for new rows settle before columns are reset to
            // Auto.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_isEnabled || _grid.GetVisualRoot() == null)
                {
                    // The flag is cleared on this exit so a later trigger can schedule again.
                    _measurePending = false;
                    return;
                }

                foreach (var column in _grid.Columns)
                {
                    if (column.IsVisible)
                    {
                        // Star widths from the previous pass are reset to Auto so the next
                        // ActualWidth reflects content, not an earlier share of spare space.
                        column.Width = AutoWidth;
                    }
                }

                _grid.InvalidateMeasure();

                // Read measured widths after layout has run.
                Dispatcher.UIThread.Post(
                    DistributeMeasuredWidths,
                    DispatcherPriority.Background);
            }, DispatcherPriority.Loaded);
        }

        private void DistributeMeasuredWidths()
        {
            // Cleared first so changes arriving during this pass can queue the next one.
            _measurePending = false;
            if (!_isEnabled || _grid.GetVisualRoot() == null)
            {
                return;
            }

            foreach (var column in _grid.Columns)
            {
                if (!column.IsVisible)
                {
                    continue;
                }

                // MinWidth was set on the previous pass, so a column never narrows. For example,
                // ActualWidth 80 sets MinWidth 80; a later measure of 60 still yields 80.
                var baseWidth = Math.Max(column.ActualWidth, column.MinWidth);
                if (baseWidth <= 0)
                {
                    // Columns not yet laid out fall back to 40.
                    baseWidth = 40;
                }

                // Fixed widths leave leftover width empty. Converting every
                // auto width into a star distributes that space proportionally
                // based on each column's measured content, without stretching
                // columns to absurd widths.
                column.MinWidth = baseWidth;
                // The star weight equals the base width, so columns of 80 and 160 split spare
                // space 1:2.
                column.Width = new DataGridLength(baseWidth, DataGridLengthUnitType.Star);
            }
        }
    }
}
