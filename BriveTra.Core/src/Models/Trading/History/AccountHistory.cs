/*
 * Represents one account history record for Newtonsoft.Json. Most fields beyond account, ticket,
 * type, time and amount are nullable, so a record can leave out trade details it does not have.
 * The three date fields go through CustomDateTimeConverter, and every other field uses
 * Newtonsoft's default handling.
 */
using Newtonsoft.Json;
using BriveTra.Core.Converters;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.History;

/// <summary>
/// Represents Account History Record.
/// </summary>
public class AccountHistory
{
    public AccountId AccountId { get; set; }
    
    public ulong Ticket { get; set; }
    
    public EnHistoryType Type { get; set; }
    
    /// <summary>
    /// This attribute is Newtonsoft's, so it takes effect only when Newtonsoft.Json serializes the
    /// class, and System.Text.Json ignores it.
    /// </summary>
    [JsonConverter(typeof(CustomDateTimeConverter))]
    public DateTime DateTime { get; set; }

    public SymbolId? SymbolId { get; set; }
    
    public string? SymbolName { get; set; }
    
    public double Amount { get; set; }
    
    public EnSideType? Side { get; set; }
    
    [JsonConverter(typeof(CustomDateTimeConverter))]
    public DateTime? OpenTime { get; set; }
    
    /// <summary>
    /// A single reference price, where the JSON DTOs carry separate ask and bid values.
    /// </summary>
    public double? ReferenceSymbolPrice { get; set; }
    
    public double? OpenPrice { get; set; }
    
    public double? ClosePrice { get; set; }
    
    public double? TakeProfit { get; set; }
    
    public double? StopLoss { get; set; }
    
    public double? Commission { get; set; }
    
    public double? Intereset { get; set; }
    
    public double? ProfitLoss { get; set; }
    
    public string? Comment { get; set; }
    
    public string? Status { get; set; }
    
    /// <summary>
    /// OpenTicket and CloseTicket are optional plain numbers with no link enforced to Ticket or to
    /// each other.
    /// </summary>
    public ulong? OpenTicket { get; set; }
    
    public ulong? CloseTicket { get; set; }
    
    public string? DeliveryProvider { get; set; }
    public double? OpenPositionAmount { get; set; }
    /// <summary>
    /// Marked like the other dates, so OpenPositionTime is also read and written through
    /// CustomDateTimeConverter.
    /// </summary>
    [JsonConverter(typeof(CustomDateTimeConverter))] public DateTime? OpenPositionTime { get; set; }
    public double? PositionOpenCommission { get; set; }
}
