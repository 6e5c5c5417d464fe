/*
 * Typed symbol id wrapping a ulong, with equality and hashing on the number. It can also be built
 * from decimal text, and System.Text.Json goes through SymbolIdJsonConverter.
 */
#nullable disable
using BriveTra.Core.Models.ValueObject;
using System.Text.Json.Serialization;

namespace BriveTra.Core.Models.ValueObject
{
    [JsonConverter(typeof(SymbolIdJsonConverter))]
    public readonly struct SymbolId : IStrongId<SymbolId, ulong>
    {
        private readonly StrongId<ulong> _inner;

        public ulong Value => _inner.Value;
        public SymbolId(ulong value) => _inner = new(value);

        /// <summary>
        /// Uses ulong.Parse with the invariant culture, so "12" gives 12. Non-numeric text throws
        /// FormatException, a value beyond ulong range throws OverflowException, and null throws
        /// ArgumentNullException.
        /// </summary>
        public SymbolId(string value) => _inner = new(ulong.Parse(value, System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// Zero, so IsValid is false. It also equals default(SymbolId).
        /// </summary>
        public static SymbolId Default => new(0);

        public bool Equals(SymbolId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SymbolId other && Value == other.Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(SymbolId a, SymbolId b) => a.Value == b.Value;
        public static bool operator !=(SymbolId a, SymbolId b) => a.Value != b.Value;
        public static explicit operator ulong(SymbolId id) => id.Value;
        public override string ToString() => Value.ToString();
        public bool IsValid => _inner.IsValid;
    }
}
