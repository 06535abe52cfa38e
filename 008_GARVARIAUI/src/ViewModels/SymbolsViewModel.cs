using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The Market Watch's model: the symbols of the login with their live quotes.</summary>
public partial class SymbolsViewModel : ObservableObject
{
    public ObservableCollection<MarketSymbol> Symbols { get; } = new();

    /// <summary>Raised with the symbol's name and id when a row is double-clicked.</summary>
    public event Action<string, SymbolId>? OnSymbolDoubleClicked;

    public Action<string, SymbolId>? AddCallback { get; set; }

    public void RaiseSymbolDoubleClicked(MarketSymbol symbol) => OnSymbolDoubleClicked?.Invoke(symbol.Symbol, symbol.SymbolId);

    public async Task LoadAsync()
    {
        var client = BriveTraClientService.Instance.Client;
        if (client == null) return;
        var response = await client.MarketData.GetAllSymbolsAsync();
        var symbols = response.Data?.ToList() ?? new();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Symbols.Clear();
            foreach (var s in symbols)
                Symbols.Add(new MarketSymbol { SymbolId = s.Id, Symbol = s.Name, Digits = s.Digits });
        });
    }

    /// <summary>Resets the list to the default symbols of the login.</summary>
    public Task ResetDisplayListAsync() => LoadAsync();
}
