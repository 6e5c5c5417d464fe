/*
 * Has the same field layout as AccountHistoryDto, with two differences: the identifier is read
 * from "ticketId" instead of "ticket", and the record type is a DealType rather than an
 * EnHistoryType.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.History;

public sealed class DealDto
{
    [JsonPropertyName("accountId")]
    public AccountId AccountId { get; set; }

    /// <summary>
    /// A ulong holds only non-negative whole numbers, so a negative or fractional ticketId in the
    /// JSON fails to deserialize.
    /// </summary>
    [JsonPropertyName("ticketId")]
    public ulong TicketId { get; set; }

    [JsonPropertyName("type")]
    public DealType Type { get; set; }

    /// <summary>
    /// No converter is attached, so this and the other DateTime fields use System.Text.Json's
    /// default ISO 8601 handling.
    /// </summary>
    [JsonPropertyName("dateTime")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Nullable, so a deal without a symbol reads as null instead of a default id.
    /// </summary>
    [JsonPropertyName("symbolId")]
    public SymbolId? SymbolId { get; set; }

    [JsonPropertyName("symbolName")]
    public string SymbolName { get; set; }

    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonPropertyName("side")]
    public EnSideType? Side { get; set; }

    [JsonPropertyName("openTime")]
    public DateTime? OpenTime { get; set; }

    /// <summary>
    /// Ask and bid reference prices are separate optional values, and each stays null when absent.
    /// </summary>
    [JsonPropertyName("referenceSymbolAskPrice")]
    public double? ReferenceSymbolAskPrice { get; set; }
    
    [JsonPropertyName("referenceSymbolBidPrice")]
    public double? ReferenceSymbolBidPrice { get; set; }
    [JsonPropertyName("openPrice")]
    public double? OpenPrice { get; set; }

    [JsonPropertyName("closePrice")]
    public double? ClosePrice { get; set; }

    [JsonPropertyName("takeProfit")]
    public double? TakeProfit { get; set; }

    [JsonPropertyName("stopLoss")]
    public double? StopLoss { get; set; }

    [JsonPropertyName("commission")]
    public double? Commission { get; set; }

    [JsonPropertyName("interest")]
    public double? Interest { get; set; }

    [JsonPropertyName("profitLoss")]
    public double? ProfitLoss { get; set; }

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Both linked tickets are optional, and a missing one stays null.
    /// </summary>
    [JsonPropertyName("openTicket")]
    public ulong? OpenTicket { get; set; }

    [JsonPropertyName("closeTicket")]
    public ulong? CloseTicket { get; set; }

    [JsonPropertyName("deliveryProvider")]
    public string? DeliveryProvider { get; set; }

    [JsonPropertyName("openPositionAmount")]
    public double? OpenPositionAmount { get; set; }

    [JsonPropertyName("openPositionTime")]
    public DateTime? OpenPositionTime { get; set; }

    [JsonPropertyName("positionOpenCommission")]
    public double? PositionOpenCommission { get; set; }
}
