using System.Numerics;

namespace BriveTra.Core.Models.ValueObject;

/// <summary>
/// Represents a strongly-typed identifier value.
/// </summary>
public interface IStrongId<TSelf, TValue>
    where TSelf : struct
    where TValue : unmanaged, INumber<TValue>
{
    /// <summary>
    /// Gets unique identifier value.
    /// </summary>
    TValue Value { get; }

    /// <summary>
    /// Gets default value.
    /// </summary>
    static abstract TSelf Default { get; }
}
