/*
 * Holds one node of the symbol picker's tree: a folder with child nodes or a leaf with a Symbol.
 * Its opacity and expansion are observable, so the view can bind to them and change them.
 */
using System.Collections.ObjectModel;
using BriveTra.Core.Models.Market.Symbols;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>A folder or a symbol in the order window's symbol picker.</summary>
public partial class SymbolPickerNode : ObservableObject
{
    public string Name { get; init; } = string.Empty;
    public bool IsFolder { get; init; }
    public ObservableCollection<SymbolPickerNode> Children { get; } = new();
    public Symbol? Symbol { get; init; }
    public bool IsTradeAllowed { get; init; } = true;

    [ObservableProperty] private double _nodeOpacity = 1.0;
    [ObservableProperty] private bool _isExpanded;
}
