/*
 * Builds in code the template control for one row of a depth-of-market ladder, which renders
 * either a price level or the live bid/ask spread line depending on its DataContext. Both layouts
 * are built up front and stacked in one root Grid, and the IsLevelRow and IsSpreadRow bindings
 * decide which one is visible. The level layout shows a volume bar with text, a price, and sell
 * and buy chevron buttons that carry the row's Price in their Tag into the click handlers. Theme
 * colors are bound through BindResource so they follow resource changes rather than being fixed at
 * build time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow : Window
{
    private Control BuildDepthOfMarketLevelRow()
    {
        // The Grid has no row or column definitions, so both strips share its single cell and only
        // their visibility bindings keep them from overlapping.
        var root = new Grid();

        // Level rows are 20 high with only a 1-pixel bottom border, which draws a thin line
        // between adjacent levels.
        var levelRow = new Border
        {
            Height = 20,
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new ImmutableSolidColorBrush(0x22000000u)
        };
        levelRow.Bind(Visual.IsVisibleProperty, new Binding("IsLevelRow"));
        root.Children.Add(levelRow);

        // Three equal star columns hold, from left to right, the volume cell, the price cell and
        // the action buttons.
        var levelGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        levelRow.Child = levelGrid;

        var volumeCell = new Panel();
        Grid.SetColumn(volumeCell, 0);
        volumeCell.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));
        levelGrid.Children.Add(volumeCell);

        // Left alignment lets the bound VolumeBarWidth grow the bar from the cell's left edge. The
        // text added next sits over it, because a Panel layers its children in the same space.
        var volumeBar = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        volumeBar.Bind(Layoutable.WidthProperty, new Binding("VolumeBarWidth"));
        volumeBar.Bind(Border.BackgroundProperty, new Binding("VolumeBarBrush"));
        volumeCell.Children.Add(volumeBar);

        var volumeText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = new ImmutableSolidColorBrush(0xFF333333u)
        };
        volumeText.Bind(TextBlock.TextProperty, new Binding("VolumeText"));
        volumeCell.Children.Add(volumeText);

        var priceCell = new Panel();
        Grid.SetColumn(priceCell, 1);
        priceCell.Bind(Panel.BackgroundProperty, new Binding("RowBackground"));
        levelGrid.Children.Add(priceCell);

        var priceText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFF222222u)
        };
        priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        priceCell.Children.Add(priceText);

        // The Auto,*,Auto columns keep the sell button at the left edge and the buy button at the
        // right edge, with free space between them.
        var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(actionGrid, 2);
        levelGrid.Children.Add(actionGrid);

        // Only the sell button is wrapped in a Border that takes RowBackground. The buy button
        // sits directly in the grid.
        var sellCell = new Border();
        Grid.SetColumn(sellCell, 0);
        sellCell.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
        actionGrid.Children.Add(sellCell);

        var sellButton = CreateDomChevronButton("Sell at this price", "⌄");
        sellButton.Click += OnDomSellAtPrice;
        sellCell.Child = sellButton;

        var buyButton = CreateDomChevronButton("Buy at this price", "⌃");
        Grid.SetColumn(buyButton, 2);
        buyButton.Click += OnDomBuyAtPrice;
        actionGrid.Children.Add(buyButton);

        // Spread rows are 32 high against 20 for level rows, with borders on both top and bottom.
        var spreadRow = new Border
        {
            Height = 32,
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(8, 0, 8, 0)
        };
        spreadRow.Bind(Visual.IsVisibleProperty, new Binding("IsSpreadRow"));
        BindResource(spreadRow, Border.BackgroundProperty, "FormPriceBoxBgBrush");
        BindResource(spreadRow, Border.BorderBrushProperty, "FormInputBorderBrush");
        root.Children.Add(spreadRow);

        // The *,Auto,* columns center the slash separator. The bid panel is right-aligned and the
        // ask panel left-aligned, so both values sit against the slash.
        var spreadGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            VerticalAlignment = VerticalAlignment.Center
        };
        spreadRow.Child = spreadGrid;

        var bidPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(bidPanel, 0);
        spreadGrid.Children.Add(bidPanel);

        bidPanel.Children.Add(CreateMutedLabel("BID"));

        var liveBid = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFF2F6FE0u),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The style class lets styles target the live bid text apart from other TextBlocks.
        liveBid.Classes.Add("DomLiveBid");
        liveBid.Bind(TextBlock.TextProperty, new Binding("LiveBidText"));
        bidPanel.Children.Add(liveBid);

        var separator = new TextBlock
        {
            Text = "/",
            Margin = new Thickness(10, 0, 10, 0),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(separator, 1);
        BindResource(separator, TextBlock.ForegroundProperty, "SymbolDialogMutedTextBrush");
        spreadGrid.Children.Add(separator);

        var askPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(askPanel, 2);
        spreadGrid.Children.Add(askPanel);

        var liveAsk = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFE03A3Au),
            VerticalAlignment = VerticalAlignment.Center
        };
        liveAsk.Classes.Add("DomLiveAsk");
        liveAsk.Bind(TextBlock.TextProperty, new Binding("LiveAskText"));
        askPanel.Children.Add(liveAsk);

        // The ASK label follows its value, mirroring the BID label that comes before the bid
        // value.
        askPanel.Children.Add(CreateMutedLabel("ASK"));

        return root;
    }

    private static Button CreateDomChevronButton(string toolTip, string glyph)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF7A8AA8u)
            }
        };
        button.Classes.Add("DomChevron");
        ToolTip.SetTip(button, toolTip);
        // Tag is bound to Price from the row's DataContext, so each button holds its own row's
        // price when it is clicked.
        button.Bind(Control.TagProperty, new Binding("Price"));
        return button;
    }

    private static TextBlock CreateMutedLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 8,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(label, TextBlock.ForegroundProperty, "SymbolDialogMutedTextBrush");
        return label;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable looks the key up from the control's position in the resource tree
        // and pushes a new value whenever the resolved resource changes, such as on a theme
        // switch.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
