using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Trading.History;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.Infrastructure.Services;

public sealed class AccountChangedEventArgs(AccountId accountId) : EventArgs
{
    public AccountId AccountId { get; } = accountId;
}

public sealed class SymbolChangeEventArgs(SymbolId symbolId) : EventArgs
{
    public SymbolId SymbolId { get; } = symbolId;
}

public sealed class SymbolParametersChangeEventArgs(SymbolId symbolId) : EventArgs
{
    public SymbolId SymbolId { get; } = symbolId;
}

/// <summary>
/// The program-wide bus of back-office news: account summary and transactions, account switch, symbol and symbol
/// parameter changes. Publishers call the Publish methods; the panels subscribe to the events.
/// </summary>
public sealed class ManagerEventBus
{
    public static ManagerEventBus Instance { get; } = new();

    public event EventHandler<AccountSummary>? AccountSummaryUpdated;
    public event EventHandler<AccountHistory>? AccountTransactionReceived;
    public event EventHandler<AccountChangedEventArgs>? AccountChanged;
    public event EventHandler<SymbolChangeEventArgs>? SymbolChanged;
    public event EventHandler<SymbolParametersChangeEventArgs>? SymbolParametersChanged;

    public void PublishAccountSummary(AccountSummary summary) => AccountSummaryUpdated?.Invoke(this, summary);
    public void PublishAccountChanged(AccountId accountId) => AccountChanged?.Invoke(this, new AccountChangedEventArgs(accountId));
}

/// <summary>Keeps the account summary in step with the back office and announces each refresh.</summary>
public sealed class BackOfficeSyncService
{
    public static BackOfficeSyncService Instance { get; } = new();

    public event EventHandler? AccountSummaryRefreshed;

    /// <summary>Reloads the current account's summary from the server, publishes it on the bus and announces the refresh.</summary>
    public async Task<AccountSummary?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var client = BriveTraClientService.Instance.Client;
        if (client?.Session.AccountId is not { } accountId)
            return null;
        try
        {
            var summary = await client.Account.UpdateAccountSummaryAsync(accountId, cancellationToken);
            if (summary == null)
                return null;
            ManagerEventBus.Instance.PublishAccountSummary(summary);
            AccountSummaryRefreshed?.Invoke(this, EventArgs.Empty);
            return summary;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"[BackOfficeSync] account summary refresh failed: {ex.Message}");
            return null;
        }
    }
}
