/*
 * Mirrors an account history record for System.Text.Json, with each property bound to a fixed
 * camelCase JSON name. It differs from AccountHistory in three ways: it splits the reference price
 * into ask and bid, it names interest as Interest, and it parses dates with the serializer's
 * default handling instead of a custom converter.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Trading.History;

public sealed class AccountHistoryDto
{
    /// <summary>
    /// JsonPropertyName fixes the wire name regardless of any naming policy in the serializer
    /// options, so renaming a C# property here does not change the JSON.
    /// </summary>
    [JsonPropertyName("accountId")]
    public AccountId AccountId { get; set; }

    [JsonPropertyName("ticket")]
    public ulong Ticket { get; set; }

    /// <summary>
    /// EnHistoryType is read with the serializer's default enum handling unless the options add a
    /// converter.
    /// </summary>
    [JsonPropertyName("type")]
    public EnHistoryType Type { get; set; }

    /// <summary>
    /// No converter is attached, so System.Text.Json expects its standard ISO 8601 format here and
    /// in every other DateTime field of this class.
    /// </summary>
    [JsonPropertyName("dateTime")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Nullable, like Side, so a record without a symbol reads as null rather than as a default id.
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
    /// Ask and bid arrive as two separate JSON properties. Either can be absent and stays null.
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
    /// openTicket and closeTicket are optional, and a missing one stays null.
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
