/*
 * Describes one money movement read from JSON: ticket id, amount, MoneyTransactionType and time,
 * with property names fixed by attribute.
 */
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Trading.History;

public sealed class MoneyTransactionDto
{
    [JsonPropertyName("ticketId")]
    public ulong TicketId { get; set; }

    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonPropertyName("type")]
    public MoneyTransactionType Type { get; set; }

    [JsonPropertyName("dateTime")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Has no default, so it stays null when the JSON leaves description out.
    /// </summary>
    [JsonPropertyName("description")]
    public string Description { get; set; }
}
