using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.ViewModels;
using GARVARIA.UI.ViewModels.Window;

namespace GARVARIA.UI.Views.ToolWindow;

public partial class NewTradeWindow
{
    /// <summary>The window for a symbol at a quote (prices of 0 are read from the latest tick).</summary>
    public NewTradeWindow(string symbolName, SymbolId symbolId, double bidPrice, double askPrice) : this()
    {
        ViewModel.SetSymbol(symbolName, symbolId, bidPrice, askPrice);
    }

    /// <summary>The program's services, from which the window takes its model when one is registered.</summary>
    public static IServiceProvider? ServiceProvider => App.Services;

    public NewTradeWindowViewModel ViewModel => (NewTradeWindowViewModel)DataContext!;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ViewModel.CloseRequested += Close;
        var tree = this.FindControl<TreeView>("SymbolTreeView");
        if (tree != null)
            tree.ItemTemplate = new FuncTreeDataTemplate<SymbolPickerNode>(
                (_, _) => (Control)MarkupBuilders.BuildNodeHeader(null!), node => node.Children);
        var ladder = this.FindControl<ItemsControl>("DomLadder");
        if (ladder != null)
            ladder.ItemTemplate = new FuncDataTemplate<DomLevelRow>((_, _) => BuildDepthOfMarketLevelRow());
        foreach (var name in new[] { "VolumeBox", "PendingPriceBox", "StopLossBox", "TakeProfitBox" })
            if (this.FindControl<NumericUpDown>(name) is { } box)
                ApplySpinnerTemplate(box);
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel.CloseRequested -= Close;
        ViewModel.Dispose();
        base.OnClosed(e);
    }

    private void OnSymbolPickerButtonClick(object? sender, RoutedEventArgs e)
    {
        if (this.FindControl<Popup>("SymbolPickerPopup") is { } popup)
            popup.IsOpen = !popup.IsOpen;
    }

    private void OnSymbolSearchTextChanged(object? sender, TextChangedEventArgs e)
        => ApplySymbolFilter((sender as TextBox)?.Text);

    private void OnDomSellAtPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: double price } && price > 0)
            _ = ViewModel.PlaceOrderAtPriceAsync(false, price);
    }

    private void OnDomBuyAtPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: double price } && price > 0)
            _ = ViewModel.PlaceOrderAtPriceAsync(true, price);
    }

    /// <summary>The compact trade spinner: the NumericUpDown template, its ButtonSpinner with the up/down strip.</summary>
    private void ApplySpinnerTemplate(NumericUpDown box)
    {
        box.Template = new FuncControlTemplate<NumericUpDown>((_, scope) =>
        {
            var root = (Control)MarkupBuilders.BuildSpinnerTemplate(new TemplateServices(this, scope));
            if (scope.Find<ButtonSpinner>("PART_Spinner") is { } spinner)
                spinner.Template = new FuncControlTemplate<ButtonSpinner>((_, inner) =>
                    (Control)MarkupBuilders.BuildContent(new TemplateServices(this, inner)));
            return root;
        });
    }

    /// <summary>What the template builders ask of XAML: the template's name scope and where resources are looked up.</summary>
    private sealed class TemplateServices(StyledElement owner, INameScope scope) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        public IEnumerable<object> Parents => new object[] { owner, Avalonia.Application.Current! };

        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(INameScope)) return scope;
            if (serviceType == typeof(IAvaloniaXamlIlParentStackProvider)) return this;
            return null;
        }
    }
}
