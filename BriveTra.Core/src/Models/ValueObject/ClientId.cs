/*
 * Typed client id wrapping a ulong. Equality, hashing and ToString use only the number, and
 * System.Text.Json reads and writes it through ClientIdJsonConverter.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.ValueObject
{
    [JsonConverter(typeof(ClientIdJsonConverter))]
    public readonly struct ClientId : IStrongId<ClientId, ulong>
    {
        private readonly StrongId<ulong> _inner;

        public ulong Value => _inner.Value;
        public ClientId(ulong value) => _inner = new(value);

        /// <summary>
        /// Zero, so IsValid is false. It also equals default(ClientId).
        /// </summary>
        public static ClientId Default => new(0);

        public bool Equals(ClientId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ClientId other && Value == other.Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ClientId a, ClientId b) => a.Value == b.Value;
        public static bool operator !=(ClientId a, ClientId b) => a.Value != b.Value;
        /// <summary>
        /// Only an explicit cast to ulong is provided; there is no implicit conversion in either
        /// direction.
        /// </summary>
        public static explicit operator ulong(ClientId id) => id.Value;
        public override string ToString() => Value.ToString();
        public bool IsValid => _inner.IsValid;
    }
}
