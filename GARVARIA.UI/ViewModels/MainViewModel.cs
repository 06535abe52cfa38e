/*
 * Collects the view models and the chart data service that the main view binds to. Each is
 * received through the constructor and exposed as a read-only property. LoadData starts loading
 * the symbol list without awaiting it, so it returns at once and the symbols arrive later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The main view's model: the view models of its tools, built once from the service container.</summary>
public class MainViewModel : ObservableObject
{
    /// <summary>
    /// Each argument is stored as given, without null checks, so the view binds to the same
    /// instances the caller holds.
    /// </summary>
    public MainViewModel(
        ChartDataService chartDataService,
        SymbolsViewModel symbolsViewModel,
        DetailsViewModel detailsViewModel,
        TicksViewModel ticksViewModel,
        DataViewModel dataViewModel,
        StatusBarViewModel statusBarViewModel,
        JournalViewModel journalViewModel,
        ChartViewModel chartViewModel,
        ToolbarConfigurationViewModel toolbarViewModel,
        TradePanelViewModel tradePanelViewModel)
    {
        ChartDataService = chartDataService;
        SymbolsViewModel = symbolsViewModel;
        DetailsViewModel = detailsViewModel;
        TicksViewModel = ticksViewModel;
        DataViewModel = dataViewModel;
        StatusBarViewModel = statusBarViewModel;
        JournalViewModel = journalViewModel;
        ChartViewModel = chartViewModel;
        ToolbarViewModel = toolbarViewModel;
        TradePanelViewModel = tradePanelViewModel;
    }

    public ChartDataService ChartDataService { get; }
    public SymbolsViewModel SymbolsViewModel { get; }
    public DetailsViewModel DetailsViewModel { get; }
    public TicksViewModel TicksViewModel { get; }
    public DataViewModel DataViewModel { get; }
    public StatusBarViewModel StatusBarViewModel { get; }
    public JournalViewModel JournalViewModel { get; }
    public ChartViewModel ChartViewModel { get; }
    public ToolbarConfigurationViewModel ToolbarViewModel { get; }
    public TradePanelViewModel TradePanelViewModel { get; }

    /// <summary>Loads what the tools show once the main view is on screen: the logged-in account's symbols.</summary>
    public void LoadData() => _ = SymbolsViewModel.LoadAsync();
}
