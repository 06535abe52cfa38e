/*
 * Keeps the Alerts tab in step with the server and with AlertRuntimeService. AttachClient follows
 * the current BriveTraClient and moves the tick, account-summary and pushed-alert handlers onto
 * it. ActivateAsync loads the runtime settings, symbol names and the account's alerts, and runs
 * again on every AccountChanged. Ticks and summaries are checked against _snapshot rather than the
 * live collection, and a hit starts the alarm through TriggerAlarm. Alarm events and pushed alerts
 * are posted to the UI thread, where the matching row is refreshed or added.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using BriveTra.Client.TradeClient;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Market.Ticks;
using BriveTra.Core.Models.Notifications.Alerts;
using BriveTra.Core.Models.ValueObject;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GARVARIA.Application.Journal;
using GARVARIA.Domain.Journal;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The Alerts tab's model: the account's alerts on the server with their runtime settings; creates and deletes
/// them, and runs the alarm (AlertRuntimeService) when a tick or the account summary meets an alert.
/// </summary>
public partial class AlertsViewModel : ObservableObject
{
    private BriveTraClient? _client;
    /// <summary>
    /// The tick and summary handlers loop over this copy instead of the ObservableCollection.
    /// Because the array is replaced whole, a reader sees either the old list or the new one.
    /// </summary>
    private volatile AlertItemViewModel[] _snapshot = [];

    public AlertsViewModel()
    {
        // Every add, remove or clear of Alerts rebuilds the copy.
        Alerts.CollectionChanged += (_, _) => _snapshot = Alerts.ToArray();
        // Each alarm step and the alarm's end refresh the row, posted to the UI thread, so State
        // shows the progress.
        AlertRuntimeService.Instance.AlarmIteration += (config, _, _) => RefreshLater(config.AlertId);
        AlertRuntimeService.Instance.AlarmCompleted += config => RefreshLater(config.AlertId);
        // Switching accounts reloads everything, which reattaches the client and rebuilds the
        // list.
        ManagerEventBus.Instance.AccountChanged += async (_, _) => await ActivateAsync();
    }

    public ObservableCollection<AlertItemViewModel> Alerts { get; } = new();
    public ObservableCollection<string> SymbolNames { get; } = new();
    public IReadOnlyList<EnAlertConditions> Conditions { get; } = Enum.GetValues<EnAlertConditions>();
    /// <summary>The actions AlertRuntimeService knows.</summary>
    public IReadOnlyList<string> Actions { get; } = ["Sound", "Notification", "Mail", "Telegram"];
    /// <summary>The sound files under Assets/Sounds an alert can play.</summary>
    public IReadOnlyList<string> Sounds { get; } = ["alert.wav", "notification.wav", "warning.wav", "success.wav", "error.wav"];

    [ObservableProperty] private string? _symbolName;
    [ObservableProperty] private EnAlertConditions _condition = EnAlertConditions.BidGreater;
    [ObservableProperty] private double _value;
    [ObservableProperty] private string _action = "Sound";
    [ObservableProperty] private string _soundName = "alert.wav";
    /// <summary>
    /// These defaults are copied into each new alert's runtime config as TimeoutSeconds and
    /// MaxIterations.
    /// </summary>
    [ObservableProperty] private int _intervalSeconds = 10;
    [ObservableProperty] private int _maxCycles = 10;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private AlertItemViewModel? _selectedAlert;

    /// <summary>Price conditions (Bid/Ask) need a symbol; the others watch the account.</summary>
    public static bool IsPriceCondition(EnAlertConditions condition) => (int)condition <= (int)EnAlertConditions.AskLess;

    /// <summary>Loads the runtime settings, the symbols and the account's alerts.</summary>
    public async Task ActivateAsync()
    {
        // Attached first, so the handlers follow the current client even when the user is not
        // logged in.
        var client = AttachClient();
        await AlertRuntimeService.Instance.LoadAsync();
        // Without a login or an account id, only the runtime settings are loaded and both lists
        // are left untouched.
        if (client is not { IsAuthenticated: true } || client.Session.AccountId is not { } accountId)
            return;
        try
        {
            var symbols = await client.MarketData.GetAllSymbolsAsync();
            var alerts = await client.Notifications.Alerts.GetAllAlertsAsync(accountId);
            // Both server calls finish first; the collections are then changed on the UI thread in
            // a single step.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A failed symbol call leaves the previous names in place. SymbolName keeps an
                // existing choice and only defaults to the first name in sorted order when it is
                // null.
                if (symbols.Success && symbols.Data != null)
                {
                    SymbolNames.Clear();
                    foreach (var name in symbols.Data.Select(s => s.Name).Order()) SymbolNames.Add(name);
                    SymbolName ??= SymbolNames.FirstOrDefault();
                }
                // The list is rebuilt from scratch, and null Data gives an empty list. AddOrUpdate
                // inserts each alert at the top, so the rows end up in reverse of the server's
                // order.
                Alerts.Clear();
                foreach (var alert in alerts.Data ?? []) AddOrUpdate(alert);
            });
        }
        catch (Exception ex)
        {
            // Errors from either call go to the journal, not to ErrorMessage.
            Journal.Add(JournalSource.Error, $"Alerts could not be loaded: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        ErrorMessage = null;
        var client = AttachClient();
        if (client?.Session.AccountId is not { } accountId) return;
        // Looked up by name in the client's symbol cache, and only for price conditions. Account
        // conditions are created without a symbol.
        var symbol = IsPriceCondition(Condition) ? client.MarketData.GetCachedSymbolByName(SymbolName ?? "") : null;
        if (IsPriceCondition(Condition) && symbol == null)
        {
            ErrorMessage = "Choose a symbol for a price alert.";
            return;
        }
        try
        {
            // The server always receives SoundAlertType; the chosen action, sound and timings live
            // only in the runtime config.
            var created = await client.Notifications.Alerts.CreateAlertAsync(new NewAlertRequest
            {
                AccountId = accountId,
                SymbolId = symbol?.Id,
                Condition = Condition,
                Type = EnAlertType.SoundAlertType,
                Value = Value
            });
            if (!created.Success || created.Data == null)
            {
                ErrorMessage = created.Message ?? "The alert was not created.";
                return;
            }
            // Runtime settings are keyed by the server's alert id. Account alerts are named
            // "Account" and use 2 digits.
            var config = AlertRuntimeService.Instance.GetOrCreate(created.Data.Id, symbol?.Name ?? "Account", symbol?.Digits ?? 2);
            config.TimeoutSeconds = IntervalSeconds;
            config.MaxIterations = MaxCycles;
            config.Action = Action;
            config.SoundName = SoundName;
            // Built from the chosen name, so "warning.wav" becomes "Assets/Sounds/warning.wav".
            config.SoundPath = $"Assets/Sounds/{SoundName}";
            // Takes the Bid of the latest tick, or else the cached symbol's Bid. Account alerts
            // record 0.
            config.RegisteredPrice = symbol != null ? client.MarketData.GetLatestTick(symbol.Id)?.Bid ?? symbol.Bid : 0;
            config.ConditionText = $"{Condition} {Value}";
            AlertRuntimeService.Instance.Register(config);
            // Adds the row, or only updates it if a pushed alert for the same id arrived first.
            AddOrUpdate(created.Data);
            Journal.Add(JournalSource.UI, $"Alert #{created.Data.Id} created: {config.SymbolName} {config.ConditionText}");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(AlertItemViewModel? item)
    {
        // Rows pass themselves as the parameter; a toolbar call with no parameter falls back to
        // the selected alert.
        item ??= SelectedAlert;
        var client = AttachClient();
        if (item == null || client == null) return;
        // Deleted on the server first. Only after success are the runtime config and the row
        // removed; a failure leaves both and shows the message.
        var deleted = await client.Notifications.Alerts.DeleteAlertAsync(item.Id);
        if (!deleted.Success)
        {
            ErrorMessage = deleted.Message;
            return;
        }
        AlertRuntimeService.Instance.Remove(item.Id);
        Alerts.Remove(item);
        Journal.Add(JournalSource.UI, $"Alert #{item.Id} deleted");
    }

    [RelayCommand]
    private void StopAlarm(AlertItemViewModel? item)
    {
        item ??= SelectedAlert;
        if (item == null) return;
        AlertRuntimeService.Instance.StopAlarm(item.Id);
        // Refresh re-raises State and IsAlarmRunning, so the row shows the stopped alarm at once.
        item.Refresh();
    }

    [RelayCommand]
    private void Rearm(AlertItemViewModel? item)
    {
        item ??= SelectedAlert;
        if (item == null) return;
        // Re-raises the row's state after re-arming, so the list shows the alert as armed again.
        AlertRuntimeService.Instance.Rearm(item.Id);
        item.Refresh();
    }

    private void AddOrUpdate(Alert alert)
    {
        // Matched by Id: an existing row takes the new server data and keeps its runtime config.
        var item = Alerts.FirstOrDefault(a => a.Id == alert.Id);
        if (item != null)
        {
            item.Update(alert);
            return;
        }
        // The symbol comes from the client cache. When it is unknown or missing, the config is
        // named "Account" with 2 digits.
        var symbol = alert.SymbolId is { } id ? _client?.MarketData.GetCachedSymbol(id) : null;
        var config = AlertRuntimeService.Instance.GetOrCreate(alert.Id, symbol?.Name ?? "Account", symbol?.Digits ?? 2);
        Alerts.Insert(0, new AlertItemViewModel(alert, config));
        // Subscribes to the symbol's ticks, since OnTick only sees symbols the client is
        // subscribed to.
        if (alert.SymbolId is { } symbolId) _client?.MarketData.SubscribeToSymbol(symbolId);
    }

    /// <summary>
    /// Posted to the UI thread. An id with no row does nothing.
    /// </summary>
    private void RefreshLater(ulong alertId)
        => Dispatcher.UIThread.Post(() => Alerts.FirstOrDefault(a => a.Id == alertId)?.Refresh());

    private void OnTick(object? sender, MarketTickQuote tick)
    {
        foreach (var item in _snapshot)
        {
            // Skips other symbols, account alerts, completed alarms and alarms already running, so
            // each hit starts at most one alarm at a time.
            if (item.Alert.SymbolId != tick.SymbolId || !IsPriceCondition(item.Condition)
                || item.Config.Completed || AlertRuntimeService.Instance.IsAlarmRunning(item.Id))
                continue;
            // The alert's digits are passed along with the price, which sets the precision the
            // comparison uses.
            if (AlertRuntimeService.IsHit(item.Condition, item.Value, tick.Bid, tick.Ask, item.Config.Digits))
            {
                // The observed price is the Ask for Ask conditions and the Bid for every other
                // price condition.
                var isAsk = item.Condition is EnAlertConditions.AskGreater or EnAlertConditions.AskLess;
                AlertRuntimeService.Instance.TriggerAlarm(item.Config, isAsk ? tick.Ask : tick.Bid);
                RefreshLater(item.Id);
            }
        }
    }

    private void OnAccountSummary(object? sender, AccountSummary summary)
    {
        foreach (var item in _snapshot)
        {
            if (IsPriceCondition(item.Condition) || item.Config.Completed || AlertRuntimeService.Instance.IsAlarmRunning(item.Id))
                continue;
            // A missing equity, margin level or profit is compared as 0. For example, a summary
            // without a margin level meets MarginLevelLess 50.
            var (equity, marginLevel, profitLoss) = (summary.Equity ?? 0, summary.MarginLevel ?? 0, summary.FloatingProfitLoss ?? 0);
            if (AlertRuntimeService.IsAccountHit(item.Condition, item.Value, summary.Balance, equity, marginLevel, profitLoss))
            {
                // Picks the figure that met the condition; every account condition not named here
                // reports floating profit or loss.
                var observed = item.Condition switch
                {
                    EnAlertConditions.BalanceGreater or EnAlertConditions.BalanceLess => summary.Balance,
                    EnAlertConditions.EquityGreater or EnAlertConditions.EquityLess => equity,
                    EnAlertConditions.MarginLevelGreater or EnAlertConditions.MarginLevelLess => marginLevel,
                    _ => profitLoss
                };
                AlertRuntimeService.Instance.TriggerAlarm(item.Config, observed);
                RefreshLater(item.Id);
            }
        }
    }

    /// <summary>An alert the server pushed: added elsewhere, changed, or hit.</summary>
    private void OnAlertReceived(object? sender, Alert alert) => Dispatcher.UIThread.Post(() => AddOrUpdate(alert));

    /// <summary>Follows the program's current client: a login to another account builds a new one.</summary>
    private BriveTraClient? AttachClient()
    {
        var client = BriveTraClientService.Instance.Client;
        // The same instance needs nothing moved, so repeated calls are cheap.
        if (ReferenceEquals(client, _client))
            return client;
        if (_client != null)
        {
            // Unhooks the old client's events, so a replaced client no longer drives this list.
            _client.MarketData.TickReceived -= OnTick;
            _client.Session.EventHandler.AccountSummaryUpdated -= OnAccountSummary;
            _client.Notifications.AlertReceived -= OnAlertReceived;
        }
        _client = client;
        // A null client leaves no handlers attached until a later call finds one.
        if (client != null)
        {
            client.MarketData.TickReceived += OnTick;
            client.Session.EventHandler.AccountSummaryUpdated += OnAccountSummary;
            client.Notifications.AlertReceived += OnAlertReceived;
        }
        return client;
    }
}

/// <summary>One alert in the list: the server's alert and its runtime settings and state.</summary>
public partial class AlertItemViewModel(Alert alert, AlertRuntimeConfig config) : ObservableObject
{
    /// <summary>
    /// Replaced by Update whenever the server sends a newer copy of the alert.
    /// </summary>
    public Alert Alert { get; private set; } = alert;
    public AlertRuntimeConfig Config { get; } = config;

    public ulong Id => Alert.Id;
    public string SymbolName => Config.SymbolName;
    public EnAlertConditions Condition => Alert.Condition;
    public double Value => Alert.Value;
    public string Action => Config.Action;
    public string SoundName => Config.SoundName;
    public int IntervalSeconds => Config.TimeoutSeconds;
    public int MaxCycles => Config.MaxIterations;
    /// <summary>
    /// Read live from the service on every access. The view learns of changes only when Refresh
    /// raises the property.
    /// </summary>
    public bool IsAlarmRunning => AlertRuntimeService.Instance.IsAlarmRunning(Id);

    /// <summary>The alarm's progress, else the server's hit, else whether it is still armed.</summary>
    public string State => IsAlarmRunning || Config.Completed ? Config.ResultText
        : Alert.HitDateTime is { } hit ? $"Hit at {Alert.HitPrice} ({hit:yyyy.MM.dd HH:mm:ss})"
        : Alert.Enabled ? Config.ResultText : "Disabled";

    public void Update(Alert alert)
    {
        Alert = alert;
        Refresh();
    }

    public void Refresh()
    {
        // Re-raises only Value, Condition, IsAlarmRunning and State. Changes to SymbolName,
        // Action, SoundName or the timings are not announced here.
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(Condition));
        OnPropertyChanged(nameof(IsAlarmRunning));
        OnPropertyChanged(nameof(State));
    }
}
