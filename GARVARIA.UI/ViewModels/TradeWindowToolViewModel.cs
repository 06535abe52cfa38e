using System.Collections.ObjectModel;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>The model of the Charts tool.</summary>
public partial class TradeWindowToolViewModel : ObservableObject
{
    /// <summary>The symbols charted from Market Watch, each once.</summary>
    public ObservableCollection<(string Name, SymbolId Id)> Series { get; } = new();

    public void AddSymbolToSeries(string symbolName, SymbolId symbolId)
    {
        if (!Series.Any(s => s.Id == symbolId)) Series.Add((symbolName, symbolId));
    }
}
