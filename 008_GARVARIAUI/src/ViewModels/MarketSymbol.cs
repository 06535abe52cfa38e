using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>One row of the Market Watch: a symbol and its live quote.</summary>
public partial class MarketSymbol : ObservableObject
{
    public SymbolId SymbolId { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public int Digits { get; init; } = 5;

    [ObservableProperty] private double _bid;
    [ObservableProperty] private double _ask;
}
