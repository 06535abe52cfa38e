/*
 * Keeps one shared AccountSummary for the process behind a lock and lets callers read it, replace
 * it or update its fields. Readers get the stored object itself, or a fresh empty summary, which
 * is not kept, when none is stored. SetAccountBalance, UpdateAccountBalance and the four-argument
 * GetAccountBalance swap in a new object. UpdateAccountSummary, UpdateEquity and UpdateMargin
 * change the stored one in place, so those changes show through references handed out earlier.
 * Equity comes from EquityCalculator and margin figures from BalanceCalculator, and margin values
 * use whatever equity was last stored.
 */
using System.Linq;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Balance;

/// <summary>
/// Singleton that holds the live account summary.
/// Thread-safe.
/// </summary>
public sealed class BalanceService
{
    private static readonly Lazy<BalanceService> _instance =
        new(() => new BalanceService());
  
    private readonly Lock _lockObject = new();
    private readonly EquityCalculator _equityCalculator;
    private readonly FileLogger _logger;
    /// <summary>
    /// Null until a summary is set or an update creates one; ClearAccountBalance resets it.
    /// </summary>
    private AccountSummary? _accountBalances;

    public static BalanceService Instance => _instance.Value;

    private BalanceService()
    {
        _equityCalculator = new EquityCalculator();
        _logger = LogManager.Instance.GetLogger("BalanceService");
        _accountBalances = null!;
        _logger.Info("BalanceService initialized",string.Empty);
    }

    public AccountSummary GetAccountBalance()
    {
        lock (_lockObject)
        {
            // If already set, return existing instance (with P/L values)
            if (_accountBalances != null)
            {
                return _accountBalances;
            }

            // Nothing is stored, so each call made before a summary exists gets its own empty
            // object.
            return new AccountSummary();
        }
    }

    public void SetAccountBalance(AccountSummary value)
    {
        lock (_lockObject)
        {
            _accountBalances = value;
        }
    }

    /// <summary>
    /// Rebuilds the summary from the stored one and the given figures, stores the new object and
    /// returns it; with nothing stored it returns an empty summary and stores nothing.
    /// </summary>
    public AccountSummary GetAccountBalance(double profit, double commission, double swap, double usedMargin)
    {
        lock (_lockObject)
        {
            if (_accountBalances != null)
            {
                _accountBalances = new AccountSummary(_accountBalances, profit, commission, swap, usedMargin);
                return _accountBalances;
            }
            return new AccountSummary();
        }
    }

    public void UpdateAccountSummary(AccountSummary summary)
    {
        if (summary == null)
            throw new ArgumentNullException(nameof(summary));

        lock (_lockObject)
        {
            if (_accountBalances == null)
            {
                _accountBalances = new AccountSummary();
            }

            // Update existing properties (don't replace whole object)
            _accountBalances.AccountId = summary.AccountId;
            _accountBalances.Balance = summary.Balance;
            // Missing nullable figures become 0 rather than keeping the previous value.
            _accountBalances.Equity = summary.Equity ?? 0;
            _accountBalances.UsedMargin = summary.UsedMargin ?? 0;
            _accountBalances.FreeMargin = summary.FreeMargin ?? 0;
            _accountBalances.MarginLevel = summary.MarginLevel ?? 0;
            _accountBalances.Credit = summary.Credit ?? 0;
        }
    }

    public void UpdateAccountBalance(AccountSummary balance)
    {
        if (balance == null)
            throw new ArgumentNullException(nameof(balance));

        lock (_lockObject)
        {
            _accountBalances = balance;
            _accountBalances = balance;

            _logger.Info($"Balance updated for Equity: {balance.Equity}, Balance: {balance.Balance}", string.Empty);
        }
    }

    public void UpdateEquity(double balance, List<PositionProfitInfo> positions)
    {
        // Computed before taking the lock since it uses only the arguments: balance 1000 with
        // positions of +50 (swap 1, commission 2) and -30 (commission 1) gives 1000 + 20 + 1 - 3 =
        // 1018.
        double equity = _equityCalculator.CalculateEquityFromPositions(balance, positions);

        lock (_lockObject)
        {
            if (_accountBalances == null)
            {
                // Lock allows re-entry by the same thread, so this nested call returns an empty
                // summary that is then stored.
                _accountBalances = GetAccountBalance();
            }

            _accountBalances!.Balance = balance;
            _accountBalances.Equity = equity;

            // With an empty list, FloatingProfitLoss keeps its previous value while Balance and
            // Equity are still updated.
            if (positions.Count > 0)
            {
                double totalProfit = positions
                    .Where(p => p.FloatingProfit > 0)
                    .Sum(p => p.FloatingProfit);

                double totalLoss = Math.Abs(positions
                    .Where(p => p.FloatingProfit < 0)
                    .Sum(p => p.FloatingProfit));

                // Subtracts the magnitude of losses, so this is the net result: +50 and -30
                // give 20.
                _accountBalances!.FloatingProfitLoss = totalProfit - totalLoss;
            }
        }
    }


    public void UpdateMargin(double usedMargin)
    {
        lock (_lockObject)
        {
            if (_accountBalances == null)
            {
                _accountBalances = GetAccountBalance();
            }

            // Uses the equity stored by the last update, so calling UpdateEquity first gives
            // margin figures based on current positions.
            _accountBalances!.UsedMargin = usedMargin;
            _accountBalances.FreeMargin = BalanceCalculator.CalculateFreeMargin(
                                            _accountBalances.Equity.Value, 
                                            usedMargin);
            _accountBalances.MarginLevel = BalanceCalculator.CalculateMarginLevel(
                                            _accountBalances.Equity.Value, 
                                            usedMargin);
        }
    }
    
    public bool IsMarginCallReached(double marginCallLevel)
    {
        // The stored margin level is read through GetAccountBalance, which takes the lock; the
        // comparison itself is done by BalanceCalculator.
        var balance = GetAccountBalance();

        double marginLevel = balance.MarginLevel!.Value;
        return  BalanceCalculator.IsMarginCallReached(marginLevel, marginCallLevel);
    }

    public bool IsStopOutReached(double stopOutLevel)
    {
        var balance = GetAccountBalance();

        double marginLevel = balance.MarginLevel!.Value;
        return BalanceCalculator.IsStopOutReached(marginLevel, stopOutLevel);
    }

    public double CalculateEquity(List<PositionProfitInfo> positions)
    {
        var balance = GetAccountBalance();

        double accountBalance = balance.Balance;

        // The result is only returned; the stored summary is not changed.
        return _equityCalculator.CalculateEquityFromPositions(accountBalance, positions);
    }

    public void ClearAccountBalance()
    {
        lock (_lockObject)
        {
            // Afterwards readers get fresh empty summaries until something is stored again.
            _accountBalances = null;
        }
    }

    public double GetAccountEquity()
    {
        // Returns the stored equity as last written; nothing is recalculated here.
        var balance = GetAccountBalance();

        return balance.Equity!.Value;
    }

    public double GetUsedMargin()
    {
        var balance = GetAccountBalance();

        return balance.UsedMargin!.Value;
    }

    public double GetFreeMargin()
    {
        var balance = GetAccountBalance();

        return balance.FreeMargin!.Value;
    }

    public double GetMarginLevel()
    {
        var balance = GetAccountBalance();

        return balance.MarginLevel!.Value;
    }

    public double GetFloatingProfitLoss()
    {
        var balance = GetAccountBalance();

        return balance.FloatingProfitLoss!.Value;
    }

    /// <summary>
    /// The defaults of 100 and 50 apply only through these wrappers; the Reached methods need an
    /// explicit level.
    /// </summary>
    public bool IsMarginCall(double marginCallLevel = 100)
    {
           return IsMarginCallReached(marginCallLevel);
    }
    
    public bool IsStopOut(double stopOutLevel = 50)
    {
        return IsStopOutReached(stopOutLevel);
    }
}
