using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The trade panel's model: open positions, pending orders, the account footer.</summary>
public partial class TradePanelViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private TerminalTab _activeTab = TerminalTab.Trade;

    public void Dispose() { }
}
