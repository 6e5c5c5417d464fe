using System;

namespace BriveTra.Account.Balance;

/// <summary>
/// Balance calculation helper methods
/// Provides margin level and free margin calculations
/// </summary>
public sealed class BalanceCalculator
{
    /// <summary>
    /// Calculate free margin (Equity - UsedMargin)
    /// Indicates how much margin is available for new trades
    /// </summary>
    public static double CalculateFreeMargin(double equity, double usedMargin)
    {
        return Math.Round(equity - usedMargin, 2);
    }

    /// <summary>
    /// Calculate margin level percentage (Equity / UsedMargin * 100)
    /// Indicates account health level
    /// </summary>
    public static double CalculateMarginLevel(double equity, double usedMargin)
    {
        // No used margin yields 0, which the threshold checks below treat as no positions.
        if (usedMargin <= 0)
            return 0; // No margin in use = 0% level

        // Example: equity 1500, used margin 1000 gives 150.00.
        var level = Math.Round((equity / usedMargin) * 100, 2);
        // With margin in use, a level of zero or below stays negative so it is not read as no positions.
        return level > 0 ? level : Math.Min(level, -double.Epsilon);
    }

    /// <summary>
    /// Check if margin call is reached (MarginLevel ≤ CallLevel)
    /// </summary>
    public static bool IsMarginCallReached(double marginLevel, double marginCallLevel)
    {
        // MarginLevel of 0 means no open positions (not a margin call)
        return marginLevel != 0 && marginLevel <= marginCallLevel;
    }

    /// <summary>
    /// Check if stop out is reached (MarginLevel ≤ StopOutLevel)
    /// </summary>
    public static bool IsStopOutReached(double marginLevel, double stopOutLevel)
    {
        // MarginLevel of 0 means no open positions (not a stop out)
        return marginLevel != 0 && marginLevel <= stopOutLevel;
    }
}
