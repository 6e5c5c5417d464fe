using System;
using System.Collections.Generic;
using System.Linq;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Balance;

/// <summary>
/// Balance Service - Tracks live account balance from server updates
/// </summary>
public sealed class BalanceService
{
    /// <summary>
    /// Single shared instance; all access to _accountBalances goes through _lockObject.
    /// </summary>
    private static readonly Lazy<BalanceService> _instance =
         new(static () => new BalanceService());

    private readonly EquityCalculator _equityCalculator;
    private readonly FileLogger _logger;
    private AccountSummary _accountBalances;
    private readonly System.Threading.Lock _lockObject = new();

    private BalanceService()
    {
        _equityCalculator = new EquityCalculator();
        _logger = LogManager.Instance.GetLogger("BalanceService");
        _accountBalances = null;
        _logger.Info("BalanceService initialized");
    }

    public static BalanceService Instance => _instance.Value;

    /// <summary>
    /// Gets the current account balance. Returns existing summary or new instance if null.
    /// </summary>
    public AccountSummary GetAccountBalance()
    {
        using var scope = _lockObject.EnterScope();

        if (_accountBalances is not null)
        {
            return _accountBalances;
        }

        // A fresh summary is returned without being stored, so changes to it are lost.
        return new AccountSummary();
    }

    public void SetAccountBalance(AccountSummary value)
    {
        lock (_lockObject)
        {
            _accountBalances = value;
        }
    }

    public AccountSummary GetAccountBalance(double profit, double commission, double swap, double usedMargin)
    {
        using var scope = _lockObject.EnterScope();

        if (_accountBalances is not null)
        {
            // Builds a new summary from the stored one and replaces it; with no stored summary
            // nothing is saved.
            _accountBalances = new AccountSummary(
                 _accountBalances,
                 profit,
                 commission,
                 swap,
                 usedMargin);

            return _accountBalances;
        }

        return new AccountSummary();
    }
    /// <summary>
    /// Update entire account summary from API response
    /// </summary>
    public void UpdateAccountSummary(AccountSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        using (_lockObject.EnterScope())
        {
            // Fields are copied into the existing object, so references already handed out see the
            // new values.
            if (_accountBalances is null)
            {
                _accountBalances = new AccountSummary();
            }
            _accountBalances.AccountId = summary.AccountId;
            _accountBalances.Balance = summary.Balance;
            // Missing values from the server become 0 rather than keeping older values.
            _accountBalances.Equity = summary.Equity ?? 0;
            _accountBalances.UsedMargin = summary.UsedMargin ?? 0;
            _accountBalances.FreeMargin = summary.FreeMargin ?? 0;
            _accountBalances.MarginLevel = summary.MarginLevel ?? 0;
            _accountBalances.Credit = summary.Credit ?? 0;
        }
    }

    /// <summary>
    /// Update account balance in real-time
    /// </summary>
    public void UpdateAccountBalance(AccountSummary balance)
    {
        ArgumentNullException.ThrowIfNull(balance);

        using (_lockObject.EnterScope())
        {
            _accountBalances = balance;

            _accountBalances = balance;
            _logger.Info($"Balance updated for Equity: {balance.Equity}, Balance: {balance.Balance}");
        }
    }

    /// <summary>
    /// Update equity from open positions
    /// Called when positions are updated
    /// </summary>
    public void UpdateEquity(double balance, List<PositionProfitInfo> positions)
    {
        // Calculated outside the lock to keep the critical section short.
        var newEquity = _equityCalculator.CalculateEquityFromPositions(balance, positions);

        using (_lockObject.EnterScope())
        {
            if (_accountBalances is null)
            {
                // Holds the lock already; EnterScope is re-entrant on the same thread, and the
                // result is stored here.
                _accountBalances = GetAccountBalance();
            }

            _accountBalances.Balance = balance;
            _accountBalances.Equity = newEquity;

            // Also track floating profit/loss
            if (positions.Count > 0)
            {
                var totalProfit = positions.Where(p => p.FloatingProfit > 0).Sum(p => p.FloatingProfit);
                var totalLoss = Math.Abs(positions.Where(p => p.FloatingProfit < 0).Sum(p => p.FloatingProfit));
                // Equal to the plain sum of FloatingProfit; example: +50 and -20 give 30.
                _accountBalances.FloatingProfitLoss = totalProfit - totalLoss;
            }
            else
            {
                _accountBalances.FloatingProfitLoss = 0;
            }
        }
    }

    /// <summary>
    /// Update used margin from open positions
    /// Called when positions are updated
    /// </summary>
    public void UpdateMargin(double usedMargin)
    {
        using (_lockObject.EnterScope())
        {
            if (_accountBalances is null)
            {
                _accountBalances = GetAccountBalance();
            }

            _accountBalances.UsedMargin = usedMargin;
            // Uses the equity already stored, so UpdateEquity should run before this to get
            // current figures.
            _accountBalances.FreeMargin = BalanceCalculator.CalculateFreeMargin(_accountBalances.Equity.Value, usedMargin);
            _accountBalances.MarginLevel = BalanceCalculator.CalculateMarginLevel(_accountBalances.Equity.Value, usedMargin);
        }
    }

    /// <summary>
    /// Check if margin call threshold is reached
    /// </summary>
    public bool IsMarginCallReached(double marginCallLevel)
    {
        var summary = GetAccountBalance();

        return BalanceCalculator.IsMarginCallReached(summary.MarginLevel.Value, marginCallLevel);
    }

    /// <summary>
    /// Check if stop out threshold is reached
    /// </summary>
    public bool IsStopOutReached(double stopOutLevel)
    {
        var summary = GetAccountBalance();

        return BalanceCalculator.IsStopOutReached(summary.MarginLevel.Value, stopOutLevel);
    }

    /// <summary>
    /// Calculate equity from positions (UI helper)
    /// Does NOT store result, useful for display calculations
    /// </summary>
    public double CalculateEquity(List<PositionProfitInfo> positions)
    {
        var summary = GetAccountBalance();
        var balance = summary.Balance;
        return _equityCalculator.CalculateEquityFromPositions(balance, positions);
    }

    /// <summary>
    /// Clear all balance data
    /// </summary>
    public void ClearAccountBalance()
    {
        using (_lockObject.EnterScope())
        {
            _accountBalances = null;
        }
    }

    /// <summary>
    /// Get account equity
    /// </summary>
    public double GetAccountEquity()
    {
        return GetAccountBalance().Equity.Value;
    }

    /// <summary>
    /// Get used margin
    /// </summary>
    public double GetUsedMargin()
    {
        return GetAccountBalance().UsedMargin.Value;
    }

    /// <summary>
    /// Get free margin
    /// </summary>
    public double GetFreeMargin()
    {
        return GetAccountBalance().FreeMargin.Value;
    }

    /// <summary>
    /// Get margin level percentage
    /// </summary>
    public double GetMarginLevel()
    {
        return GetAccountBalance().MarginLevel.Value;
    }

    /// <summary>
    /// Get floating profit/loss
    /// </summary>
    public double GetFloatingProfitLoss()
    {
        return GetAccountBalance().FloatingProfitLoss.Value;
    }

    /// <summary>
    /// Check if margin call (alias for IsMarginCallReached)
    /// </summary>
    public bool IsMarginCall(double marginCallLevel = 100.0)
    {
        return IsMarginCallReached(marginCallLevel);
    }

    /// <summary>
    /// Check if stop out (alias for IsStopOutReached)
    /// </summary>
    public bool IsStopOut(double stopOutLevel = 50.0)
    {
        return IsStopOutReached(stopOutLevel);
    }
}
