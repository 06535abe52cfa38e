/*
 * Loads the current account's trading history for a chosen period and splits it into the four
 * lists the History grids bind to. Every load goes through LoadAsync. It re-attaches to the
 * program's current client, bumps a version counter and fetches the range from GetRange. It then
 * applies the rows on the UI thread only if no newer load or reset has bumped the counter in the
 * meantime. Loads are started by a period change, activation, an account switch, and the client's
 * position-closed and account-transaction events. HistoryItemViewModel wraps one history record
 * for the grid cells.
 */
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.Trading.Positions;
using CommunityToolkit.Mvvm.ComponentModel;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>The History tab's model: the account's closed trades, orders and balance operations.</summary>
public partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// The client whose events this model is subscribed to; AttachClient keeps it in step with the
    /// service's current client.
    /// </summary>
    private BriveTraClient? _client;
    /// <summary>
    /// Incremented by every load and every reset. A load applies its result only while its value is
    /// still the latest, so a slow response cannot overwrite a newer one.
    /// </summary>
    private int _loadVersion;

    public HistoryViewModel()
    {
        // The trade panel resets and reactivates the history on a switch too; this covers the tools without it.
        ManagerEventBus.Instance.AccountChanged += async (_, _) =>
        {
            // The reset runs first, so the old account's rows are cleared and any load in flight
            // is invalidated before the new load starts.
            await ResetForAccountChangeAsync();
            await ActivateAsync();
        };
    }

    public IReadOnlyList<PeriodPreset> PeriodPresets { get; } = Enum.GetValues<PeriodPreset>();

    [ObservableProperty] private PeriodPreset _selectedPeriod = PeriodPreset.LastMonth;
    [ObservableProperty] private IReadOnlyList<HistoryItemViewModel> _positions = [];
    [ObservableProperty] private IReadOnlyList<HistoryItemViewModel> _orders = [];
    [ObservableProperty] private IReadOnlyList<HistoryItemViewModel> _deals = [];
    [ObservableProperty] private IReadOnlyList<HistoryItemViewModel> _balance = [];

    /// <summary>
    /// Changing the period starts a new load without awaiting it; the version counter discards any
    /// earlier load still running.
    /// </summary>
    partial void OnSelectedPeriodChanged(PeriodPreset value) => _ = LoadAsync();

    /// <summary>Reloads the chosen period after a trade or a balance operation.</summary>
    public Task RefreshLatestAsync() => LoadAsync();

    /// <summary>Drops the old account's rows and follows the (possibly new) client.</summary>
    public async Task ResetForAccountChangeAsync()
    {
        // Bumping the version before clearing makes any load still waiting on the server drop its
        // result for the previous account.
        Interlocked.Increment(ref _loadVersion);
        AttachClient();
        await Dispatcher.UIThread.InvokeAsync(() => Apply([]));
    }

    /// <summary>Loads the chosen period (when the tab is shown and after an account switch).</summary>
    public Task ActivateAsync() => LoadAsync();

    /// <summary>The period a preset covers; None and EntireHistory have no lower limit.</summary>
    private static (DateTime From, DateTime To) GetRange(PeriodPreset preset, DateTime now)
    {
        // Example: LastWeek at local 10:00 gives a lower bound seven days earlier at 10:00, while
        // Today starts at local midnight. None, EntireHistory and any unlisted value fall to
        // default.
        var from = preset switch
        {
            PeriodPreset.Today => now.Date,
            PeriodPreset.Last3Days => now.AddDays(-3),
            PeriodPreset.LastWeek => now.AddDays(-7),
            PeriodPreset.LastMonth => now.AddMonths(-1),
            PeriodPreset.Last3Months => now.AddMonths(-3),
            PeriodPreset.Last6Months => now.AddMonths(-6),
            _ => default
        };
        // A default lower bound is passed through without conversion and means no lower limit; the
        // upper bound is one day past now, in UTC.
        return (from == default ? default : from.ToUniversalTime(), now.ToUniversalTime().AddDays(1));
    }

    private async Task LoadAsync()
    {
        var client = AttachClient();
        // The version is taken before the authentication check, so even a load that returns early
        // invalidates earlier ones.
        var version = Interlocked.Increment(ref _loadVersion);
        // Without an authenticated client nothing is fetched, and the current rows stay as they
        // are.
        if (client is not { IsAuthenticated: true })
            return;
        var (from, to) = GetRange(SelectedPeriod, DateTime.Now);
        IReadOnlyList<AccountHistory> history;
        try
        {
            history = await client.Account.GetAccountHistoryAsync(from, to);
        }
        catch (Exception ex)
        {
            // A failed fetch is written to the journal and leaves the previous rows in place.
            Journal.Add(JournalSource.Error, $"History could not be loaded: {ex.Message}");
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The comparison runs on the UI thread, where Apply also runs; if another load or a
            // reset started meanwhile, this result is discarded.
            if (version == _loadVersion) Apply(history);
        });
    }

    private void Apply(IReadOnlyList<AccountHistory> history)
    {
        // Rows are sorted newest first once, and every list below keeps that order. The lists
        // overlap: a Close row appears in Positions, Orders and Deals. Orders takes every
        // non-balance row, and Balance takes the rest.
        var rows = history.OrderByDescending(h => h.DateTime).Select(h => new HistoryItemViewModel(h)).ToList();
        Positions = rows.Where(r => r.Type == EnHistoryType.Close).ToList();
        Orders = rows.Where(r => !r.IsBalance).ToList();
        Deals = rows.Where(r => r.Type is EnHistoryType.Close or EnHistoryType.Delivery).ToList();
        Balance = rows.Where(r => r.IsBalance).ToList();
    }

    /// <summary>Follows the program's current client: a login to another account builds a new one.</summary>
    private BriveTraClient? AttachClient()
    {
        // Clients are compared by reference, so a login that builds a new client instance moves
        // the handlers over to it.
        var client = BriveTraClientService.Instance.Client;
        if (ReferenceEquals(client, _client))
            return client;
        if (_client != null)
        {
            // Unsubscribing from the old client stops its events from triggering reloads after a
            // switch.
            _client.Session.EventHandler.PositionClosed -= OnPositionClosed;
            _client.Session.EventHandler.AccountTransactionReceived -= OnAccountTransaction;
        }
        _client = client;
        if (client != null)
        {
            client.Session.EventHandler.PositionClosed += OnPositionClosed;
            client.Session.EventHandler.AccountTransactionReceived += OnAccountTransaction;
        }
        return client;
    }

    /// <summary>
    /// Both events reload the whole chosen period rather than adding one row.
    /// </summary>
    private void OnPositionClosed(object? sender, Position position) => _ = RefreshLatestAsync();

    private void OnAccountTransaction(object? sender, AccountHistory transaction) => _ = RefreshLatestAsync();
}

/// <summary>One row of the History grids, named as their cells bind it.</summary>
public sealed class HistoryItemViewModel(AccountHistory history)
{
    public AccountHistory History { get; } = history;

    /// <summary>The position a close belongs to.</summary>
    public ulong Id => History.OpenTicket ?? History.Ticket;
    public ulong Ticket => History.Ticket;
    public EnHistoryType Type => History.Type;
    public DateTime DateTime => History.DateTime;
    public DateTime? OpenTime => History.OpenTime;
    /// <summary>
    /// Only Close records have a close time, and it is the record's own time stamp.
    /// </summary>
    public DateTime? CloseTime => History.Type == EnHistoryType.Close ? History.DateTime : null;
    public string? SymbolName => History.SymbolName;
    public EnSideType? Side => History.Side;
    public double Amount => History.Amount;
    public double? OpenPrice => History.OpenPrice;
    public double? ClosePrice => History.ClosePrice;
    public double? StopLoss => History.StopLoss;
    public double? TakeProfit => History.TakeProfit;
    public double? Commission => History.Commission;
    public double? Interest => History.Intereset;
    public double? ProfitLoss => History.ProfitLoss;
    public string? Comment => History.Comment;
    public string? Status => History.Status;

    /// <summary>
    /// These record types count as balance operations: they go to the Balance list and are left out
    /// of Orders.
    /// </summary>
    public bool IsBalance => Type is EnHistoryType.New or EnHistoryType.Deposit or EnHistoryType.Withdrawal
        or EnHistoryType.Adjustment or EnHistoryType.CreditIn or EnHistoryType.CreditOut;
}
