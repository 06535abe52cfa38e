using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Helpers;
using GARVARIA.UI.Services;
using GARVARIA.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>The Market Watch tool: the symbols of the login with live quotes.</summary>
public partial class MarketWatchView : UserControl
{
    /// <summary>The column chooser's groups, by column header, side by side in the "Columns" submenu.</summary>
    private static readonly string[][] ColumnGroups =
    {
        new[] { "Bid", "Ask", "Spread", "High", "Low", "Daily Change", "Time" },
        new[] { "Open Price", "Close Price", "Settlement Price", "Average Weighted Price", "Lower Limit", "Upper Limit", "Source" },
        new[] { "Volume", "Volume High", "Volume Low", "Deals", "Deals Volume", "Turnover", "Open Interest", "Buy Orders", "Buy Volume", "Sell Orders", "Sell Volume" },
        new[] { "Tick Size", "Tick Value", "Face Value", "Accrued Interest", "Initial Margin", "Maintenance Margin", "Initial Buy Margin", "Initial Sell Margin" },
        new[] { "Volatility", "Theoretical Price", "Delta", "Theta", "Gamma", "Vega", "Rho", "Omega", "Sensitivity" },
    };

    /// <summary>Column header → icon name (Assets/Icons/columns/{theme}/col_{name}.svg).</summary>
    private static readonly Dictionary<string, string> ColumnIconMap =
        ColumnGroups.SelectMany(g => g).ToDictionary(h => h, h => h.ToLowerInvariant().Replace(' ', '_'));

    /// <summary>A price cell's text: the number with the row's digits; text passes through.</summary>
    private static readonly IMultiValueConverter PriceTextConverter = new FuncMultiValueConverter<object?, string?>(values =>
    {
        var v = values.ToList();
        return v[0] is double price && v.Count > 1 && v[1] is int digits
            ? price.ToString("F" + digits, CultureInfo.InvariantCulture)
            : v[0]?.ToString();
    });

    private readonly SymbolsViewModel? _viewModel;
    private bool _rebuildQueued;
    private bool _viewportReportQueued;
    private ScrollViewer? _dataGridScrollViewer;
    private double _estimatedRowHeight = 20;
    private System.Threading.Timer? _viewportDebounceTimer;
    private string _typed = string.Empty;
    private DateTime _typedAt;

    public MarketWatchView()
    {
        InitializeComponent();
        _viewModel = App.Services?.GetService<SymbolsViewModel>();
        DataContext = _viewModel;
        if (_viewModel == null) return;

        _viewModel.ColumnsChanged += RebuildColumns;
        ThemeService.Instance.ThemeChanged += BuildColumnsMenu;
        BuildColumnsMenu();
        RebuildColumns();
        InitializeViewportTracking();
        // A realised row is a row scrolled or loaded into view: its symbol needs live ticks.
        MarketWatchDataGrid.LoadingRow += (_, _) => QueueViewportReport();
        // Enter opens the selected symbol's chart (before the grid moves to the next row); typed letters select a symbol.
        MarketWatchDataGrid.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || SelectedRow is not { } row) return;
            _viewModel.RaiseSymbolDoubleClicked(row);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        MarketWatchDataGrid.TextInput += (_, e) => SelectTypedSymbol(e.Text);
    }

    /// <summary>Selects the first symbol that starts with the letters typed within a second of each other.</summary>
    private void SelectTypedSymbol(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || _viewModel == null) return;
        _typed = DateTime.UtcNow - _typedAt < TimeSpan.FromSeconds(1) ? _typed + text : text;
        _typedAt = DateTime.UtcNow;
        if (_viewModel.Symbols.FirstOrDefault(s => s.Symbol.StartsWith(_typed, StringComparison.OrdinalIgnoreCase)) is not { } match) return;
        MarketWatchDataGrid.SelectedItem = match;
        MarketWatchDataGrid.ScrollIntoView(match, null);
    }

    /// <summary>
    /// Re-applies the grid's sort after its columns were replaced: sorts on a column that is gone are
    /// dropped, and the others are set again so the new headers show their arrows.
    /// </summary>
    private void UpdateSortIndicators()
    {
        if (MarketWatchDataGrid.CollectionView is not DataGridCollectionView view || view.SortDescriptions.Count == 0)
            return;
        var paths = MarketWatchDataGrid.Columns
            .Select(c => c.SortMemberPath ?? ((c as DataGridBoundColumn)?.Binding as Avalonia.Data.Binding)?.Path)
            .ToHashSet();
        var sorts = view.SortDescriptions.ToList();
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            foreach (var sort in sorts.Where(s => paths.Contains(s.PropertyPath)))
                view.SortDescriptions.Add(sort);
        }
    }

    private void OnDataGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        TryDetectRowHeight();
        QueueViewportReport();
    }

    private void QueueViewportReport()
    {
        if (_viewportReportQueued) return;
        _viewportReportQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _viewportReportQueued = false;
            ReportViewportToViewModel();
        }, DispatcherPriority.Background);
    }

    /// <summary>Tells the view model which rows are on screen (the realised, visible rows of the grid).</summary>
    private void ReportViewportToViewModel()
    {
        if (_viewModel == null) return;
        var visible = MarketWatchDataGrid.GetVisualDescendants().OfType<DataGridRow>()
            .Where(r => r.IsVisible && r.Bounds.Height > 0)
            .Select(r => r.DataContext).OfType<MarketSymbol>()
            .ToList();
        _viewModel.UpdateViewport(visible);
    }

    private MarketSymbol? SelectedRow => MarketWatchDataGrid.SelectedItem as MarketSymbol;

    /// <summary>A double-click on a row (not on a header) opens the symbol's chart, as MainView wires it.</summary>
    private void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>() is { DataContext: MarketSymbol row })
            _viewModel?.RaiseSymbolDoubleClicked(row);
    }

    /// <summary>A right-click selects the row under the pointer, so the menu acts on it.</summary>
    private void OnDataGridCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.GetCurrentPoint(this).Properties.IsRightButtonPressed && e.Row.DataContext is MarketSymbol row)
            MarketWatchDataGrid.SelectedItem = row;
    }

    private void OnNewOrderClick(object? sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) TradingWindowManager.Instance.ShowNewTradeWindow(row.Symbol, row.SymbolId, row.Bid, row.Ask);
    }

    private void OnChartWindowClick(object? sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) ChartHelper.OpenChart(row.Symbol, row.SymbolId);
    }

    private void OnDepthOfMarketClick(object? sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) DepthOfMarketHelper.OpenForSymbol(row);
    }

    /// <summary>The specification window opens on the selected row's symbol.</summary>
    private void OnSpecificationClick(object? sender, RoutedEventArgs e)
    {
        TradingWindowManager.Instance.ShowSymbolSpecificationWindow();
    }
}
