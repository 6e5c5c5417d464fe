/*
 * Typed account id wrapping a ulong. Equality, hashing and ToString all work on the underlying
 * number, and the JSON attribute routes System.Text.Json through AccountIdJsonConverter.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.ValueObject
{
    [JsonConverter(typeof(AccountIdJsonConverter))]
    public readonly struct AccountId : IStrongId<AccountId, ulong>
    {
        private readonly StrongId<ulong> _inner;

        public ulong Value => _inner.Value;
        public AccountId(ulong value) => _inner = new(value);

        /// <summary>
        /// Zero, so IsValid is false. A default(AccountId) has the same value and compares equal to
        /// it.
        /// </summary>
        public static AccountId Default => new(0);

        public bool Equals(AccountId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is AccountId other && Value == other.Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(AccountId a, AccountId b) => a.Value == b.Value;
        public static bool operator !=(AccountId a, AccountId b) => a.Value != b.Value;
        /// <summary>
        /// Conversion to ulong exists only as an explicit cast; there is no implicit conversion
        /// from ulong, so an id is built only through the constructor.
        /// </summary>
        public static explicit operator ulong(AccountId id) => id.Value;
        public override string ToString() => Value.ToString();
        public bool IsValid => _inner.IsValid;
    }
}
