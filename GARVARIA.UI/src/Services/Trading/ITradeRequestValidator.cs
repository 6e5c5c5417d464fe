using System;
using System.Threading.Tasks;
using BriveTra.Core;
using BriveTra.Core.Models.ValueObject;

namespace GARVARIA.UI.Services.Trading;

/// <summary>
/// Central guard for every trading action in the terminal. Callers describe the intended
/// operation (<see cref="TradeOperation"/>) and the validator decides whether it may proceed.
/// </summary>
public interface ITradeRequestValidator
{
    /// <summary>
    /// Synchronously check trade allowance. Returns <see cref="TradeValidationResult"/> with
    /// the decision. Use <see cref="EnsureAllowedAsync"/> when you want both a check and a
    /// user-visible message.
    /// </summary>
    /// <param name="symbolId">Symbol the user is about to act on.</param>
    /// <param name="operation">Kind of action.</param>
    /// <param name="volume">Optional - pending order volume.</param>
    /// <param name="utcNow">Optional UTC reference for trading-hours checks.</param>
    TradeValidationResult Validate(
        SymbolId symbolId,
        TradeOperation operation,
        double volume = 0,
        DateTime? utcNow = null);

    /// <summary>
    /// Async wrapper around <see cref="Validate"/>. Returns <c>true</c> when the action
    /// may proceed; returns <c>false</c> otherwise.
    /// Callers **must** abort if false is returned.
    /// </summary>
    /// <param name="symbolId">Symbol the user is about to act on.</param>
    /// <param name="operation">Kind of action.</param>
    /// <param name="volume">Optional - see <see cref="Validate"/>.</param>
    /// <param name="symbolNameHint">Optional friendly-name override shown in the dialog title (e.g. "EURUSD").</param>
    /// <param name="showDialog">Set to false if the caller wants to build its own UI around the result.</param>
    Task<bool> EnsureAllowedAsync(
        SymbolId symbolId,
        TradeOperation operation,
        double volume = 0,
        string? symbolNameHint = null,
        bool showDialog = true);
}
