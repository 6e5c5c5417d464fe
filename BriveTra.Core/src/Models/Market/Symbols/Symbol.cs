/*
 * Holds one instrument's settings together with its latest prices in a plain mutable class.
 * Identity and hierarchy come from Id, ParentId and ReferenceSymbolId. Sizing comes from Digits,
 * TickSize and the volume bounds. Trading rules come from the enum fields and TradingTimes. The
 * quote fields run from Bid to LastQuoteTime. No member carries a JsonPropertyName, so wire names
 * follow whatever serializer options are in use.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Market.Symbols;

/// <summary>
/// Represents financial instrument metadata, pricing, risk parameters, and trading configuration.
/// </summary>
public sealed class Symbol
{
    public SymbolId Id { get; set; }
    public string Description { get; set; }
    public string Name { get; set; } = string.Empty;
    public string HEXColor { get; set; } = string.Empty;
    /// <summary>
    /// Null when the symbol has no parent, whereas ReferenceSymbolId is not nullable and always
    /// holds some id.
    /// </summary>
    public SymbolId? ParentId { get; set; }
    public SymbolId ReferenceSymbolId { get; set; }
    public ulong AmountUnitId { get; set; }
    public double MainUnitFactor { get; set; }
    public EnCalculationType CalculationType { get; set; }
    public EnReferenceSymbolCalculationType ReferenceSymbolCalculationType { get; set; }
    public int Digits { get; set; }
    public double TickSize { get; set; }
    public double ContractSize { get; set; }
    public double MinVolume { get; set; }
    public double MaxVolume { get; set; }
    public double VolumeStep { get; set; }
    public string? ContractName { get; set; }
    public bool IsUsed { get; set; }
    public bool Requotable { get; set; }
    public EnTradeType TradeType { get; set; }
    public EnTradeMode TradeMode { get; set; }
    public EnTradeStatus TradeStatus { get; set; }
    public bool EnableDelivery { get; set; }
    /// <summary>
    /// Starts as an empty TradingTimes, so a symbol built without schedule data still has an object
    /// here instead of null.
    /// </summary>
    public TradingTimes TradingTimes { get; set; } = new();
    public EnMarketOrderType MarketOrderType { get; set; }
    public bool IsVisible { get; set; }
    public double Bid { get; set; }
    public double Ask { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Open { get; set; }
    public double Close { get; set; }
    public double Last { get; set; }
    public double Settlement { get; set; }
    public DateTime LastQuoteTime { get; set; }
    /// <summary>
    /// System.Text.Json collects into this dictionary every JSON property that matches no member
    /// above, and writes those entries back out when serializing, so unknown fields survive a read
    /// and write round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }
}
