using BriveTra.Core.Models.ValueObject;
using BriveTra.Infrastructure.Logging;

namespace BriveTra.Account.Balance;

/// <summary>
/// Calculates account equity from balance and floating P/L.
/// </summary>
public sealed class EquityCalculator
{
    private readonly FileLogger _logger;

    public EquityCalculator() => _logger = LogManager.Instance.GetLogger("EquityCalculator");

    /// <summary>
    /// Calculates total account equity = Balance + Floating P/L.
    /// Equity = Balance + Total Floating Profit - Total Floating Loss + Total Swap - Total Commission
    /// </summary>
    public double CalculateEquity(
        double balance,
        double floatingProfit,
        double floatingLoss,
        double swap = 0,
        double commission = 0)
    {
        // Floating loss is subtracted here, so callers pass it as a positive amount; e.g. balance
        // 1000, profit 50, loss 20, swap 1.5, commission 3 gives 1028.5.
        double equity = balance + floatingProfit - floatingLoss + swap - commission;
        return Math.Round(equity, 2);
    }

    /// <summary>
    /// Calculates equity based on open positions' floating P/L.
    /// </summary>
    public double CalculateEquityFromPositions(
        double balance,
        List<PositionProfitInfo> positions)
    {
        // A null or empty list is treated as no open positions, so equity equals the balance and
        // is returned without rounding.
        if (positions == null || positions.Count == 0)
            return balance;

        // FloatingProfit is signed here, with losses negative, unlike the separate profit and loss
        // arguments of CalculateEquity.
        double totalFloatingProfit = positions.Sum(p => p.FloatingProfit);
        double totalSwap = positions.Sum(p => p.Swap);
        double totalCommission = positions.Sum(p => p.Commission);

        return Math.Round(balance + totalFloatingProfit + totalSwap - totalCommission, 2);
    }

    /// <summary>
    /// Calculates net profit = Gross Profit - Commission + Swap.
    /// </summary>
    public double CalculateNetProfit(double grossProfit, double commission, double swap)
    {
        return Math.Round(grossProfit - commission + swap, 2);
    }

    /// <summary>
    /// Calculates profit percentage = (Profit / Balance) * 100.
    /// </summary>
    public double CalculateProfitPercentage(double profit, double balance)
    {
        // A zero or negative balance returns 0 rather than dividing by zero or flipping the sign.
        if (balance <= 0)
            return 0;

        // Example: profit 25 on balance 1000 gives 2.5.
        return Math.Round((profit / balance) * 100, 2);
    }

    /// <summary>
    /// Calculates drawdown percentage = ((Peak - Current) / Peak) * 100.
    /// </summary>
    public double CalculateDrawdown(double equity, double peakEquity)
    {
        // With no positive peak there is no meaningful drawdown, so 0 is returned.
        if (peakEquity <= 0)
            return 0;

        double drawdown = ((peakEquity - equity) / peakEquity) * 100;
        // Equity above the peak would give a negative value, so it is clamped to 0; e.g. peak
        // 1200, equity 1000 gives 16.67.
        return Math.Max(0, Math.Round(drawdown, 2));
    }

    /// <summary>
    /// Calculates return percentage = ((Current Equity - Initial Balance) / Initial Balance) * 100.
    /// </summary>
    public double CalculateReturn(double currentEquity, double initialBalance)
    {
        if (initialBalance <= 0)
            return 0;

        // Example: equity 1100 from an initial 1000 gives 10; a loss gives a negative figure.
        double returnPct = ((currentEquity - initialBalance) / initialBalance) * 100;
        return Math.Round(returnPct, 2);
    }

    /// <summary>
    /// Creates an equity snapshot for reporting/logging.
    /// </summary>
    public EquitySnapshot CreateSnapshot(
        double balance,
        double equity,
        List<PositionProfitInfo> positions)
    {
        // Unlike CalculateEquityFromPositions, positions must not be null here, and the totals are
        // left unrounded.
        double totalFloating = positions.Sum(p => p.FloatingProfit);
        double totalSwap = positions.Sum(p => p.Swap);
        double totalCommission = positions.Sum(p => p.Commission);

        return new EquitySnapshot
        {
            Timestamp = DateTime.UtcNow,
            Balance = balance,
            Equity = equity,
            TotalFloatingProfit = totalFloating,
            TotalSwap = totalSwap,
            TotalCommission = totalCommission,
            PositionCount = positions.Count
        };
    }
}

/// <summary>Position profit information for equity calculation.</summary>
public sealed class PositionProfitInfo
{
    public TicketId PositionId { get; set; }
    public double FloatingProfit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
}

/// <summary>Equity snapshot for reporting and logging.</summary>
public sealed class EquitySnapshot
{
    public DateTime Timestamp { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double TotalFloatingProfit { get; set; }
    public double TotalSwap { get; set; }
    public double TotalCommission { get; set; }
    public int PositionCount { get; set; }
}
