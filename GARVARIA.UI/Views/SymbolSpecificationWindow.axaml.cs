/*
 * Shows a symbol's contract specification beside a picker. The constructor sets the row template,
 * takes the Market Watch selection and starts LoadAsync without waiting. LoadAsync fetches all
 * symbols once, groups them by the class parsed from each name into expandable picker groups, and
 * shows the first symbol. Picking a group toggles it and rebuilds the flat picker list, while
 * picking a symbol calls ShowSymbol. ShowSymbol rebuilds the shared row collection from BuildRows,
 * and BuildRow draws each row by its kind.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Market.Symbols;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

/// <summary>
/// Shows a symbol's contract specification: a picker of the login's symbols grouped by sector, and the
/// specification rows worked out from the symbol and its parameters.
/// </summary>
public partial class SymbolSpecificationWindow : Window
{
    /// <summary>
    /// Shades every other value row within a section.
    /// </summary>
    private static readonly IBrush AlternateBrush = new ImmutableSolidColorBrush(0x10808080);
    private readonly List<CopyFromItem> _groups = new();
    /// <summary>
    /// Replaced as a whole by LoadAsync; ShowSymbol looks names up here.
    /// </summary>
    private List<Symbol> _symbols = new();

    /// <summary>Opens on the symbol selected in the Market Watch, or on the first symbol.</summary>
    public SymbolSpecificationWindow()
    {
        InitializeComponent();
        // The second argument turns off control recycling, so BuildRow makes a fresh control for
        // every row.
        SpecGrid.ItemTemplate = new FuncDataTemplate<SpecRow>((row, _) => BuildRow(row), false);
        // Null when no Market Watch row is selected, so LoadAsync falls back to the first symbol.
        var selected = (App.MainWindow?.MainView.DataContext as MainViewModel)?.SymbolsViewModel.SelectedSymbol?.Symbol;
        _ = LoadAsync(selected);
    }

    /// <summary>
    /// One collection shared by every ShowSymbol call, which clears and refills it.
    /// </summary>
    private readonly ObservableCollection<SpecRow> _rows = new();

    private async Task LoadAsync(string? symbolName)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;
        var response = await client.MarketData.GetAllSymbolsAsync();
        // A response without data gives an empty list, leaving the picker empty and the grid
        // unchanged.
        _symbols = response.Data?.ToList() ?? new();

        // Every symbol in a group parses to the same class, so the first symbol's parts give the
        // sector name. The numeric class key becomes the GroupId.
        foreach (var sector in _symbols.GroupBy(s => SymbolSpecDeriver.Parse(s.Name, string.Empty).Class).OrderBy(g => g.Key))
        {
            var parts = SymbolSpecDeriver.Parse(sector.First().Name, string.Empty);
            var group = new CopyFromItem
            {
                Name = SymbolSpecDeriver.DeriveSector(parts), GroupId = (ulong)sector.Key, IsGroup = true, IsExpanded = true
            };
            // Children are level 1 and carry their group's id.
            foreach (var symbol in sector)
                group.Children.Add(new CopyFromItem { Name = symbol.Name, SymbolName = symbol.Name, GroupId = group.GroupId, Level = 1 });
            if (group.Children.Count > 0) group.Children[^1].IsLastChild = true;
            _groups.Add(group);
        }
        RefreshPicker();
        // An unknown name leaves the grid as it is, because ShowSymbol finds no match.
        ShowSymbol(symbolName ?? _symbols.FirstOrDefault()?.Name);
    }

    /// <summary>The picker's rows: each group, then its symbols when it is expanded.</summary>
    private void RefreshPicker()
    {
        // Each expanded group is followed by its symbols. Example: A expanded with a1 and a2, and
        // B collapsed, give A, a1, a2, B.
        SymbolPicker.ItemsSource = _groups.SelectMany(g => g.IsExpanded ? g.Children.Prepend(g) : new[] { g }).ToList();
    }

    private void OnPickerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Also reached when the group branch below clears the selection, which then returns here.
        if (SymbolPicker.SelectedItem is not CopyFromItem item) return;
        if (item.IsGroup)
        {
            // Unselected first: a group kept selected in the refreshed list would toggle again.
            SymbolPicker.SelectedItem = null;
            item.IsExpanded = !item.IsExpanded;
            RefreshPicker();
            return;
        }
        ShowSymbol(item.SymbolName);
    }

    /// <summary>Fills the grid with the specification of the named symbol.</summary>
    public void ShowSymbol(string? symbolName)
    {
        // The name match ignores case and takes the first hit.
        var symbol = _symbols.FirstOrDefault(s => string.Equals(s.Name, symbolName, StringComparison.OrdinalIgnoreCase));
        if (symbol == null) return;
        Title = $"Specification - {symbol.Name}";
        _rows.Clear();
        // Parameters come from the client's cache. Null parameters, for example with no client,
        // produce only the contract rows.
        foreach (var row in BuildRows(symbol, BriveTraClientService.Instance.Client?.Account.GetCachedSymbolParameters(symbol.Id)))
            _rows.Add(row);
        SpecGrid.ItemsSource = _rows;
    }

    private static List<SpecRow> BuildRows(Symbol symbol, SymbolParameters? sp)
    {
        var parts = SymbolSpecDeriver.Parse(symbol.Name, string.Empty);
        // The first row is the symbol header, drawn as "name, description".
        var rows = new List<SpecRow> { new(symbol.Name, symbol.Description ?? string.Empty) { IsSymbolHeader = true } };
        var section = string.Empty;
        var alternate = false;
        // Starts a section and resets the shading, so each section's first value row is unshaded.
        void Section(string name)
        {
            section = name;
            alternate = false;
            rows.Add(new SpecRow(name, string.Empty, SpecIconKind.Enum, name) { IsSectionHeader = true });
        }
        // Tags the row with the current section and flips the shading for the next row. For
        // example, Sector is unshaded, Exchange shaded and Digits unshaded.
        SpecRow Add(string name, string value, SpecIconKind icon)
        {
            var row = new SpecRow(name, value, icon, section) { IsAlternate = alternate };
            alternate = !alternate;
            rows.Add(row);
            return row;
        }

        Section("Contract");
        Add("Sector", SymbolSpecDeriver.DeriveSector(parts), SpecIconKind.Enum);
        Add("Exchange", SymbolSpecDeriver.DeriveExchange(parts), SpecIconKind.Text);
        Add("Digits", symbol.Digits.ToString(CultureInfo.InvariantCulture), SpecIconKind.Number);
        Add("Contract size", SymbolSpecDeriver.DeriveContractSizeDisplay(symbol.ContractSize, parts), SpecIconKind.Number);
        Add("Tick size", SymbolSpecDeriver.FormatAmount(symbol.TickSize), SpecIconKind.Number);
        Add("Margin currency", SymbolSpecDeriver.DeriveMarginCurrency(parts), SpecIconKind.Currency);
        Add("Profit currency", SymbolSpecDeriver.DeriveProfitCurrency(parts), SpecIconKind.Currency);
        // The calculation text depends on whether an initial margin above 0 is set.
        Add("Calculation", SymbolSpecDeriver.DeriveCalculation(parts, sp is { InitialMargin: > 0 }), SpecIconKind.Enum);
        Add("Trade", symbol.TradeMode.ToString(), SpecIconKind.Enum);
        Add("Execution", symbol.MarketOrderType.ToString(), SpecIconKind.Enum);
        // Without parameters, the list ends after Execution.
        if (sp == null) return rows;

        // A fixed spread shows its value; any other spread type shows "Floating".
        Add("Spread", sp.SpreadType == EnSpreadType.FIXED ? sp.SpreadValue.ToString(CultureInfo.InvariantCulture) : "Floating", SpecIconKind.Number);
        Add("Stops level", sp.StopOffset.ToString(CultureInfo.InvariantCulture), SpecIconKind.Number);

        Section("Volumes");
        Add("Minimal volume", SymbolSpecDeriver.FormatAmount(sp.MinimumAmountPerDeal), SpecIconKind.Number);
        Add("Maximal volume", SymbolSpecDeriver.FormatAmount(sp.MaximumAmountPerDeal), SpecIconKind.Number);
        // The step is read under either key. The row is left out when neither key is found.
        if (SymbolParametersReader.TryGetDouble(sp, out var step, "volumeStep", "lotStep"))
            Add("Volume step", SymbolSpecDeriver.FormatAmount(step), SpecIconKind.Number);

        Section("Margin");
        // Added directly rather than through Add, so it does not flip the shading: Market buy
        // stays unshaded and Market sell is shaded.
        rows.Add(new SpecRow("Margin rates", string.Empty, SpecIconKind.Number, section)
        {
            IsColumnHeader = true, Col1Header = "Initial", Col2 = "Maintenance"
        });
        // Buy and sell show the same initial and maintenance rates. The maintenance rate is set on
        // the returned row's second column.
        Add("Market buy", SymbolSpecDeriver.FormatMarginRate(sp.InitialMargin), SpecIconKind.Number).Col2 = SymbolSpecDeriver.FormatMarginRate(sp.MaintenanceMargin);
        Add("Market sell", SymbolSpecDeriver.FormatMarginRate(sp.InitialMargin), SpecIconKind.Number).Col2 = SymbolSpecDeriver.FormatMarginRate(sp.MaintenanceMargin);

        Section("Swaps and commission");
        // A missing swap type gives an empty string, and missing swap values below give 0.
        Add("Swap type", SymbolSpecDeriver.FormatSwapType(SymbolParametersReader.TryGetString(sp, out var swapType, "swapType") ? swapType : string.Empty), SpecIconKind.Enum);
        Add("Swap long", SymbolSpecDeriver.FormatSwap(SymbolParametersReader.TryGetDouble(sp, out var swapLong, "swapLong") ? swapLong : 0), SpecIconKind.Number);
        Add("Swap short", SymbolSpecDeriver.FormatSwap(SymbolParametersReader.TryGetDouble(sp, out var swapShort, "swapShort") ? swapShort : 0), SpecIconKind.Number);
        // A null commission is shown as 0.
        Add("Commission", SymbolSpecDeriver.FormatCommission(sp.OpenCommissionValue ?? 0), SpecIconKind.Currency);
        return rows;
    }

    /// <summary>A row of the grid, drawn by its kind: symbol header, section header, column header or a value row.</summary>
    private static Control BuildRow(SpecRow row)
    {
        if (row.IsSymbolHeader)
            return new TextBlock { Text = $"{row.Name}, {row.Value}", FontSize = 15, FontWeight = FontWeight.Bold, Margin = new(4, 2, 4, 6) };
        if (row.IsSectionHeader)
            return new TextBlock { Text = row.Name, FontWeight = FontWeight.Bold, Margin = new(4, 10, 4, 2) };

        // A 22-pixel icon column, a double-width name column and three equal value columns.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("22,2*,*,*,*"), MinHeight = 22 };
        if (row.IsAlternate) grid.Background = AlternateBrush;
        var weight = row.IsColumnHeader ? FontWeight.SemiBold : FontWeight.Normal;
        // Column headers put Col1Header where value rows put Value.
        string?[] cells = row.IsColumnHeader
            ? new[] { row.Name, row.Col1Header, row.Col2, row.Col3, row.Col4 }
            : new[] { row.Name, row.Value, row.Col2, row.Col3, row.Col4 };
        // Only value rows get the icon, in column 0.
        if (!row.IsColumnHeader)
            grid.Children.Add(new TextBlock { Text = IconGlyph(row.Icon), Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        for (int i = 0; i < cells.Length; i++)
        {
            // Empty cells are skipped, and cell i goes to column i + 1, after the icon.
            if (string.IsNullOrEmpty(cells[i])) continue;
            var text = new TextBlock { Text = cells[i], FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0) };
            Grid.SetColumn(text, i + 1);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// Enum and any other kind fall through to the same glyph.
    /// </summary>
    private static string IconGlyph(SpecIconKind kind) => kind switch
    {
        SpecIconKind.Number => "#",
        SpecIconKind.Text => "T",
        SpecIconKind.Currency => "$",
        _ => "≡"
    };
}
