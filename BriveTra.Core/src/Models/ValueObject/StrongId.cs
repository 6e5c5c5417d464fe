#nullable disable
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.ValueObject
{
    /// <summary>
    /// Holds one unmanaged numeric value. default(StrongId) holds zero.
    /// </summary>
    public readonly struct StrongId<TValue> where TValue : unmanaged, System.Numerics.INumber<TValue>
    {
        public TValue Value { get; }
        public StrongId(TValue value) => Value = value;

        /// <summary>
        /// An id is valid when it is not zero (zero is what an unset id holds).
        /// </summary>
        public bool IsValid => Value != TValue.Zero;

        public override string ToString() => Value.ToString();
    }
}
