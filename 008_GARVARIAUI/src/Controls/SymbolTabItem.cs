using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.Controls;

/// <summary>One tab of the symbol tab bar: an open chart.</summary>
public partial class SymbolTabItem : ObservableObject
{
    public string ChartId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    [ObservableProperty] private int _timeframe;
}
