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

        public override string ToString() => Value.ToString();
    }
}
