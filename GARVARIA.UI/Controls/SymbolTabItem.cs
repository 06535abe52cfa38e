/*
 * Bindable tab data: Timeframe and IsSelected raise change notices, and a Timeframe change also
 * re-raises TimeframeLabel, while ChartId and DisplayName are plain properties that raise none.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.UI.StockModels;

namespace GARVARIA.UI.Controls;

/// <summary>One tab of the symbol tab bar: an open chart.</summary>
public partial class SymbolTabItem : ObservableObject
{
    public string ChartId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeframeLabel))]
    private int _timeframe;
    [ObservableProperty] private bool _isSelected;

    public string TimeframeLabel => TimeframeRegistry.GetLabel(Timeframe);
}
