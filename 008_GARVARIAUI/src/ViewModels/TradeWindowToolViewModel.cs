using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The model of the Charts tool.</summary>
public partial class TradeWindowToolViewModel : ObservableObject
{
    public void AddSymbolToSeries(string symbolName, SymbolId symbolId) { }
}
