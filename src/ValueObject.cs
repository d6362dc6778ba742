/*
 * Base class for types with value equality. Subclasses list their equality attributes, and Equals,
 * GetHashCode and the operators compare those attributes in order.
 */
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace AgentModel;

public abstract class ValueObject<T> where T : ValueObject<T>
{
    protected abstract IEnumerable<object> GetEqualityAttributes();

    /// <summary>
    /// Casting with as turns an object of another type into null, which the private Equals treats
    /// as unequal.
    /// </summary>
    public override bool Equals(object obj) =>
        Equals(obj as T);

    private bool Equals(T? other) =>
        other is { } && GetEqualityAttributes().SequenceEqual(other.GetEqualityAttributes());

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            foreach (object obj in GetEqualityAttributes())
            {
                // Starts at 17 and adds each attribute as hash*31 plus its hash, with a null
                // attribute counting 0; unchecked makes overflow wrap.
                hash = hash * 31 + (obj == null ? 0 : obj.GetHashCode());
            }

            return hash;
        }
    }

    /// <summary>
    /// object.Equals treats two nulls as equal and one null as unequal before it calls the
    /// overridden Equals.
    /// </summary>
    public static bool operator ==(ValueObject<T> a, ValueObject<T> b) =>
        Equals(a, b);

    public static bool operator !=(ValueObject<T> a, ValueObject<T> b) =>
        !(a == b);
}
