/*
 * Shows a depth-of-market ladder for one symbol. It is a fixed list of 21 rows: ten ask levels, a
 * live BID/ASK strip, then ten bid levels. ApplyQuote rewrites these rows in place from the
 * symbol's bid and ask, once at construction and again for each tick of that symbol, which is
 * posted to the UI thread. Row visuals are built in code by DepthOfMarketTemplateBuilder. It
 * reaches the window through TemplateServices, so each sell or buy chevron is wired to the
 * window's handlers and carries its row's price in Tag. A chevron click chooses a limit or stop
 * pending order by comparing that price with the last bid and ask, runs the volume and trade
 * checks, sends the order, and reports the outcome in the status text and the journal.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Market.Ticks;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Services.Trading;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

public partial class DepthOfMarketWindow : Window
{
    /// <summary>Price levels shown on each side of the market.</summary>
    private const int LevelsPerSide = 10;

    /// <summary>
    /// Ticks are filtered by this symbol's SymbolId, and its Digits and FormatPrice round and
    /// format every ladder price.
    /// </summary>
    private readonly MarketSymbol _symbol;
    /// <summary>
    /// The distance between neighbouring levels: the cached tick size when it is positive,
    /// otherwise 10^-Digits.
    /// </summary>
    private readonly double _step;
    /// <summary>
    /// Index layout fixed by the constructor: 0–9 are ask levels with the highest price first, 10
    /// is the strip, and 11–20 are bid levels. ApplyQuote writes by these indices, so rows are
    /// never added or removed afterwards.
    /// </summary>
    private readonly ObservableCollection<LadderRow> _rows = new();
    /// <summary>
    /// When null, no ticks are subscribed and the ladder stays at the quote it was built with.
    /// </summary>
    private readonly BriveTraClient? _client;
    /// <summary>
    /// Last applied quote; PlaceAtPriceAsync compares a chevron's price with these to choose limit
    /// or stop.
    /// </summary>
    private double _bid;
    private double _ask;

    /// <summary>
    /// The ladder of one symbol. The library has no order book, so the levels are the prices at the
    /// symbol's price step around the live bid/ask, with no volumes; the BID/ASK strip follows ticks.
    /// </summary>
    public DepthOfMarketWindow(MarketSymbol symbol)
    {
        _symbol = symbol;
        InitializeComponent();
        Title = $"Depth of Market - {symbol.Symbol}";
        SymbolText.Text = symbol.Symbol;

        _client = BriveTraClientService.Instance.Client;
        // Resolves to 0 when there is no client, no cached symbol or no tick size, which sends the
        // step to the Digits fallback.
        var tickSize = _client?.MarketData.GetCachedSymbol(symbol.SymbolId)?.TickSize ?? 0;
        // Example: with no tick size and Digits 5, the step is 0.00001.
        _step = tickSize > 0 ? tickSize : Math.Pow(10, -symbol.Digits);
        // The volume starts at the symbol's minimal deal.
        if (_client?.Account.GetCachedSymbolParameters(symbol.SymbolId) is { MinimumAmountPerDeal: > 0 } parameters)
            VolumeInput.Value = VolumeInput.Minimum = (decimal)parameters.MinimumAmountPerDeal;

        // Every ButtonSpinner styled by this window gets a template built per instance, with the
        // services carrying that instance's name scope.
        Styles.Add(new Style(x => x.OfType<ButtonSpinner>())
        {
            Setters =
            {
                new Setter(TemplateProperty, new FuncControlTemplate<ButtonSpinner>((_, scope) =>
                    (Control)DepthOfMarketTemplateBuilder.BuildTemplate(new TemplateServices(this, scope))))
            }
        });
        // The volume input gets its own spinner template from the same builder.
        VolumeInput.Template = new FuncControlTemplate<NumericUpDown>((_, scope) =>
            (Control)DepthOfMarketTemplateBuilder.BuildSpinnerTemplate(new TemplateServices(this, scope)));
        // BuildContent makes one control tree per ladder item; the true argument lets the
        // ItemsControl recycle built controls for other items.
        LadderItems.ItemTemplate = new FuncDataTemplate<LadderRow>((_, scope) =>
            (Control)DepthOfMarketTemplateBuilder.BuildContent(new TemplateServices(this, scope)), true);

        // The colours are ARGB values whose alpha byte 0x14 is low, so these row tints are faint.
        var askBackground = new ImmutableSolidColorBrush(0x14E03A3A);
        var bidBackground = new ImmutableSolidColorBrush(0x142F6FE0);
        // The add order fixes the index layout that ApplyQuote relies on.
        for (int i = 0; i < LevelsPerSide; i++) _rows.Add(new LadderRow { IsLevelRow = true, RowBackground = askBackground });
        _rows.Add(new LadderRow { IsLevelRow = false });
        for (int i = 0; i < LevelsPerSide; i++) _rows.Add(new LadderRow { IsLevelRow = true, RowBackground = bidBackground });
        LadderItems.ItemsSource = _rows;
        // Fills the ladder from the symbol's own quote before any tick arrives.
        ApplyQuote(symbol.Bid, symbol.Ask);

        if (_client != null)
        {
            // The Closed handler detaches this again, so the event no longer reaches a closed
            // window or keeps it reachable.
            _client.MarketData.TickReceived += OnTickReceived;
            _client.MarketData.SubscribeToSymbol(symbol.SymbolId);
            Closed += (_, _) => _client.MarketData.TickReceived -= OnTickReceived;
        }
    }

    /// <summary>
    /// The event carries ticks for every symbol, so others are skipped. Rows are bound to the UI,
    /// so the update is posted to the UI thread.
    /// </summary>
    private void OnTickReceived(object? sender, MarketTickQuote tick)
    {
        if (tick.SymbolId == _symbol.SymbolId)
            Dispatcher.UIThread.Post(() => ApplyQuote(tick.Bid, tick.Ask));
    }

    /// <summary>Ask levels from the best ask upwards above the strip, bid levels from the best bid downwards below it.</summary>
    private void ApplyQuote(double bid, double ask)
    {
        // These are kept for PlaceAtPriceAsync's limit-or-stop decision.
        _bid = bid;
        _ask = ask;
        for (int i = 0; i < LevelsPerSide; i++)
        {
            // Example: ask 1.10000, step 0.00001, Digits 5 gives row 9 = 1.10000, row 8 = 1.10001,
            // and so on up to row 0 = 1.10009. Rounding removes the floating drift from i * _step.
            _rows[LevelsPerSide - 1 - i].SetPrice(Math.Round(ask + i * _step, _symbol.Digits), _symbol);
            // Bid rows run downwards: row 11 is the bid itself and row 20 is the bid minus nine
            // steps.
            _rows[LevelsPerSide + 1 + i].SetPrice(Math.Round(bid - i * _step, _symbol.Digits), _symbol);
        }
        // Index 10 is the strip row, the only row whose live texts are set.
        var strip = _rows[LevelsPerSide];
        strip.LiveBidText = _symbol.FormatPrice(bid);
        strip.LiveAskText = _symbol.FormatPrice(ask);
    }

    /// <summary>
    /// Tag holds the row's bound Price; the price &gt; 0 test skips a row whose price is still the
    /// default 0.
    /// </summary>
    private void OnDomSellAtPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: double price } && price > 0)
            _ = PlaceAtPriceAsync(false, price);
    }

    /// <summary>
    /// Same as the sell handler, but for a buy.
    /// </summary>
    private void OnDomBuyAtPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: double price } && price > 0)
            _ = PlaceAtPriceAsync(true, price);
    }

    /// <summary>A chevron: a buy or sell order at the row's price, a limit or stop order from where the market is.</summary>
    private async Task PlaceAtPriceAsync(bool isBuy, double price)
    {
        // Example with ask 1.10000: a buy at 1.09999 is a BuyLimit, and a buy at 1.10000 or higher
        // is a BuyStop. A sell above the bid is a SellLimit, and a sell at or below it is a
        // SellStop.
        var type = isBuy
            ? price < _ask ? EnPendingType.BuyLimit : EnPendingType.BuyStop
            : price > _bid ? EnPendingType.SellLimit : EnPendingType.SellStop;
        var label = PendingOrderViewModel.TypeText(type);
        // An empty volume input becomes 0 and goes through the same guard.
        var volume = (double)(VolumeInput.Value ?? 0);
        // The order stops here when the volume guard reports the volume as invalid.
        if (await VolumeGuard.IsInvalidAsync(_symbol.SymbolId, volume, label, true, _symbol.Symbol)) return;
        // A second check, for a pending buy or pending sell of this volume; false ends the
        // attempt.
        if (!await TradeRequestValidator.Instance.EnsureAllowedAsync(_symbol.SymbolId,
                isBuy ? TradeOperation.CreatePendingBuy : TradeOperation.CreatePendingSell, volume, _symbol.Symbol))
            return;
        // The client is read again at click time, and nothing happens when there is none.
        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;
        // The price is the level's already-rounded row price.
        var response = await client.Trading.CreatePendingOrderAsync(_symbol.SymbolId, type, volume, price);
        // Only Success == true counts as placed; a null response takes the rejected text with an
        // empty message. The volume shows at most two decimals.
        var text = response?.Success == true
            ? $"{label} {volume:0.##} {_symbol.Symbol} at {_symbol.FormatPrice(price)} placed (#{response.Data?.Id})"
            : $"{label} {_symbol.Symbol} at {_symbol.FormatPrice(price)} rejected: {response?.Message}";
        StatusText.Text = text;
        // The same text goes to both the status line and the journal.
        Journal.Add(JournalSource.TradePanel, text);
    }

    /// <summary>One ladder item: a price level, or the live BID/ASK strip between the two sides.</summary>
    public sealed partial class LadderRow : ObservableObject
    {
        /// <summary>
        /// Set once at creation; it decides which half of the shared template is visible.
        /// </summary>
        public bool IsLevelRow { get; init; }
        /// <summary>
        /// Derived as the negation, so exactly one of the two halves shows for each row.
        /// </summary>
        public bool IsSpreadRow => !IsLevelRow;
        public IBrush? RowBackground { get; init; }

        // The library serves no order book: no size at any level.
        public double VolumeBarWidth => 0;
        public IBrush? VolumeBarBrush => null;
        public string VolumeText => string.Empty;

        /// <summary>
        /// The generated properties raise change notifications, so reused rows update their bound
        /// text and Tag on every quote.
        /// </summary>
        [ObservableProperty] private double _price;
        [ObservableProperty] private string _priceText = string.Empty;
        /// <summary>
        /// Only the strip row ever sets these two.
        /// </summary>
        [ObservableProperty] private string _liveBidText = string.Empty;
        [ObservableProperty] private string _liveAskText = string.Empty;

        /// <summary>
        /// Price feeds the chevrons' Tag, and PriceText is what the row shows.
        /// </summary>
        public void SetPrice(double price, MarketSymbol symbol)
        {
            Price = price;
            PriceText = symbol.FormatPrice(price);
        }
    }

    /// <summary>
    /// What the template builders ask of the XAML runtime: the window as root object (for the chevrons'
    /// handlers), the template's name scope, and the window and application as parents for resources.
    /// </summary>
    private sealed class TemplateServices(DepthOfMarketWindow window, INameScope scope)
        : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// BuildContent reads this to find the window and attach the chevron handlers.
        /// </summary>
        public object RootObject => window;
        public object IntermediateRootObject => window;
        /// <summary>
        /// The window comes before the application, in the order given to resource lookups.
        /// </summary>
        public IEnumerable<object> Parents => new object[] { window, Avalonia.Application.Current! };
        /// <summary>
        /// Returns the template's name scope for INameScope, this object for any interface it
        /// implements, and null otherwise.
        /// </summary>
        public object? GetService(Type serviceType)
            => serviceType == typeof(INameScope) ? scope : serviceType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>Builds a ladder row (volume bar, size, price, sell/buy chevrons) and the live bid/ask strip.</summary>
    private partial class DepthOfMarketTemplateBuilder
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            // This is null when the provider has no window as root object, and then the chevrons
            // get no click handlers.
            var window = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as DepthOfMarketWindow;

            // The ladder row and the quote strip share this grid's single cell. The IsLevelRow and
            // IsSpreadRow bindings decide which one shows, so an item with both true draws them
            // on top of each other.
            var root = new Grid();

            // Ladder row
            var rowBorder = new Border { Height = 20 };
            // Bindings have no source, so they resolve against the item's LadderRow DataContext.
            rowBorder.Bind(Visual.IsVisibleProperty, new Binding("IsLevelRow"));
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            rowBorder.BorderBrush = new ImmutableSolidColorBrush(0x22000000);
            root.Children.Add(rowBorder);

            // Three equal columns hold the volume, the price and the chevrons.
            var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            rowBorder.Child = rowGrid;

            var volumePanel = new Panel();
            Grid.SetColumn(volumePanel, 0);
            // RowBackground is null on the strip row, but that half is hidden there anyway.
            volumePanel.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));
            rowGrid.Children.Add(volumePanel);

            var volumeBar = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            // VolumeBarWidth is always 0, so the bar takes no width.
            volumeBar.Bind(Layoutable.WidthProperty, new Binding("VolumeBarWidth"));
            volumeBar.Bind(Border.BackgroundProperty, new Binding("VolumeBarBrush"));
            volumePanel.Children.Add(volumeBar);

            var volumeText = new TextBlock();
            volumeText.Bind(TextBlock.TextProperty, new Binding("VolumeText"));
            volumeText.HorizontalAlignment = HorizontalAlignment.Right;
            volumeText.VerticalAlignment = VerticalAlignment.Center;
            volumeText.Margin = new Thickness(0, 0, 8, 0);
            volumeText.Foreground = new ImmutableSolidColorBrush(0xFF333333);
            volumePanel.Children.Add(volumeText);

            var pricePanel = new Panel();
            Grid.SetColumn(pricePanel, 1);
            pricePanel.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));
            rowGrid.Children.Add(pricePanel);

            var priceText = new TextBlock();
            priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
            priceText.HorizontalAlignment = HorizontalAlignment.Center;
            priceText.VerticalAlignment = VerticalAlignment.Center;
            priceText.Foreground = new ImmutableSolidColorBrush(0xFF222222);
            pricePanel.Children.Add(priceText);

            // The sell chevron sits at the left edge and the buy chevron at the right, with the
            // middle column filling the space between.
            var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            Grid.SetColumn(actionGrid, 2);
            rowGrid.Children.Add(actionGrid);

            var sellBorder = new Border();
            Grid.SetColumn(sellBorder, 0);
            sellBorder.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
            actionGrid.Children.Add(sellBorder);

            var sellButton = new Button();
            sellButton.Classes.Add("DomChevron");
            ToolTip.SetTip(sellButton, "Sell at this price");
            // The handler reads the price back from the clicked button's Tag.
            sellButton.Bind(Control.TagProperty, new Binding("Price"));
            if (window != null)
                sellButton.Click += window.OnDomSellAtPrice;
            sellButton.Content = new TextBlock
            {
                Text = "⌄",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF7A8AA8)
            };
            sellBorder.Child = sellButton;

            var buyButton = new Button();
            Grid.SetColumn(buyButton, 2);
            buyButton.Classes.Add("DomChevron");
            ToolTip.SetTip(buyButton, "Buy at this price");
            buyButton.Bind(Control.TagProperty, new Binding("Price"));
            if (window != null)
                buyButton.Click += window.OnDomBuyAtPrice;
            buyButton.Content = new TextBlock
            {
                Text = "⌃",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF7A8AA8)
            };
            actionGrid.Children.Add(buyButton);

            // Live bid/ask strip
            var quoteBorder = new Border { Height = 32 };
            quoteBorder.Bind(Visual.IsVisibleProperty, new Binding("IsSpreadRow"));
            // Brushes come from resource lookups, so they follow resource changes once the control
            // is attached.
            quoteBorder.Bind(Border.BackgroundProperty, quoteBorder.GetResourceObservable("FormPriceBoxBgBrush"));
            quoteBorder.Bind(Border.BorderBrushProperty, quoteBorder.GetResourceObservable("FormInputBorderBrush"));
            quoteBorder.BorderThickness = new Thickness(0, 1, 0, 1);
            quoteBorder.Padding = new Thickness(8, 0, 8, 0);
            root.Children.Add(quoteBorder);

            // The star columns put the slash at the centre, with the bid aligned right and the ask
            // aligned left against it.
            var quoteGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                VerticalAlignment = VerticalAlignment.Center
            };
            quoteBorder.Child = quoteGrid;

            var bidPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(bidPanel, 0);
            quoteGrid.Children.Add(bidPanel);

            var bidLabel = new TextBlock { Text = "BID", FontSize = 8, FontWeight = FontWeight.SemiBold };
            bidLabel.Bind(TextBlock.ForegroundProperty, bidLabel.GetResourceObservable("SymbolDialogMutedTextBrush"));
            bidLabel.VerticalAlignment = VerticalAlignment.Center;
            bidPanel.Children.Add(bidLabel);

            var bidText = new TextBlock();
            // These classes let styles target the live bid and ask texts.
            bidText.Classes.Add("DomLiveBid");
            bidText.Bind(TextBlock.TextProperty, new Binding("LiveBidText"));
            bidText.FontSize = 14;
            bidText.FontWeight = FontWeight.Bold;
            bidText.Foreground = new ImmutableSolidColorBrush(0xFF2F6FE0);
            bidText.VerticalAlignment = VerticalAlignment.Center;
            bidPanel.Children.Add(bidText);

            var separator = new TextBlock
            {
                Text = "/",
                Margin = new Thickness(10, 0, 10, 0),
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(separator, 1);
            separator.Bind(TextBlock.ForegroundProperty, separator.GetResourceObservable("SymbolDialogMutedTextBrush"));
            separator.VerticalAlignment = VerticalAlignment.Center;
            quoteGrid.Children.Add(separator);

            var askPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(askPanel, 2);
            quoteGrid.Children.Add(askPanel);

            var askText = new TextBlock();
            askText.Classes.Add("DomLiveAsk");
            askText.Bind(TextBlock.TextProperty, new Binding("LiveAskText"));
            askText.FontSize = 14;
            askText.FontWeight = FontWeight.Bold;
            askText.Foreground = new ImmutableSolidColorBrush(0xFFE03A3A);
            askText.VerticalAlignment = VerticalAlignment.Center;
            askPanel.Children.Add(askText);

            var askLabel = new TextBlock { Text = "ASK", FontSize = 8, FontWeight = FontWeight.SemiBold };
            askLabel.Bind(TextBlock.ForegroundProperty, askLabel.GetResourceObservable("SymbolDialogMutedTextBrush"));
            askLabel.VerticalAlignment = VerticalAlignment.Center;
            askPanel.Children.Add(askLabel);

            // Both halves are always present, and the visibility bindings pick which one shows.
            return root;
        }
    }
}
