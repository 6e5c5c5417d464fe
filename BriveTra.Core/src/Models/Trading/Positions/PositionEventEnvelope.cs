/*
 * Maps a position event message onto camelCase JSON names. Value stays a raw JsonElement, so this
 * type does not fix the shape of the payload. A missing eventOwner or subscriptionType reads as
 * null.
 */
#nullable disable
using System.Text.Json;
using System.Text.Json.Serialization;
using BriveTra.Core.Enums;

namespace BriveTra.Core.Models.Trading.Positions
{
    public class PositionEventEnvelope
    {
        [JsonPropertyName("eventType")]
        public EnEventType EventType { get; set; }

        [JsonPropertyName("eventOwner")]
        public ulong? EventOwner { get; set; }

        [JsonPropertyName("subscriptionType")]
        public int? SubscriptionType { get; set; }

        [JsonPropertyName("value")]
        public JsonElement Value { get; set; }
    }
}
