using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.Execution;

/// <summary>
/// Represents a single execution (fill) of an order, creating an immutable and auditable
/// trail of every trade that occurs.
/// </summary>
public sealed class TradeExecution
{
    /// <summary>
    /// Unique identifier for this execution
    /// </summary>
    public TicketId Id { get; set; }

    /// <summary>
    /// The order this execution belongs to
    /// </summary>
    public TicketId OrderId { get; set; }

    /// <summary>
    /// The position created or affected by this execution
    /// </summary>
    public TicketId? PositionId { get; set; }

    /// <summary>
    /// The account that executed this trade
    /// </summary>
    public AccountId AccountId { get; set; }

    /// <summary>
    /// The symbol that was traded
    /// </summary>
    public SymbolId SymbolId { get; set; }

    /// <summary>
    /// The symbol that was traded
    /// </summary>
    public string SymbolName { get; set; } = string.Empty;

    /// <summary>
    /// The side of the trade (Buy or Sell)
    /// </summary>
    public EnSideType Side { get; set; }

    /// <summary>
    /// The volume/quantity that was traded
    /// </summary>
    public double ExecutedAmount { get; set; }

    /// <summary>
    /// The price at which the trade was executed
    /// </summary>
    public double ExecutionPrice { get; set; }

    /// <summary>
    /// The time when the trade was executed
    /// </summary>
    public DateTime ExecutionTime { get; set; }

    /// <summary>
    /// Commission charged for this execution
    /// </summary>
    public double Commission { get; set; }

    /// <summary>
    /// The profit or loss from this execution (if applicable)
    /// </summary>
    public double? ProfitLoss { get; set; }

    /// <summary>
    /// Type of execution (New, Modify, Close, Cancel)
    /// </summary>
    public EnOrderAction ExecutionType { get; set; }

    /// <summary>
    /// Any comments about this execution
    /// </summary>
    public string? Comment { get; set; }
}
