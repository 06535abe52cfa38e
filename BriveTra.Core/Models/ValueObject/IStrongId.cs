/*
 * Sets the contract for struct identifiers that wrap an unmanaged numeric value.
 */
using System.Numerics;

// ReSharper disable once CheckNamespace
namespace BriveTra.Core.Models.ValueObject;

public interface IStrongId<TSelf, TValue>
    where TSelf : struct
    where TValue : unmanaged, INumber<TValue>
{
    TValue Value { get; }
    /// <summary>
    /// Static abstract, so generic code can read it through TSelf without an instance.
    /// </summary>
    static abstract TSelf Default { get; }
}
