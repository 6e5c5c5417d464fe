/*
 * Typed ticket id wrapping a ulong. Equality, hashing and ToString use only the number, and
 * System.Text.Json reads and writes it through TicketIdJsonConverter.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.ValueObject
{
    [JsonConverter(typeof(TicketIdJsonConverter))]
    public readonly struct TicketId : IStrongId<TicketId, ulong>
    {
        private readonly StrongId<ulong> _inner;

        public ulong Value => _inner.Value;
        public TicketId(ulong value) => _inner = new(value);

        /// <summary>
        /// Zero, so IsValid is false. It also equals default(TicketId).
        /// </summary>
        public static TicketId Default => new(0);

        public bool Equals(TicketId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TicketId other && Value == other.Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(TicketId a, TicketId b) => a.Value == b.Value;
        public static bool operator !=(TicketId a, TicketId b) => a.Value != b.Value;
        /// <summary>
        /// Only an explicit cast to ulong exists, so mixing a ticket with a plain number needs a
        /// visible conversion.
        /// </summary>
        public static explicit operator ulong(TicketId id) => id.Value;
        public override string ToString() => Value.ToString();
        public bool IsValid => _inner.IsValid;
    }
}
