/*
 * Gives entities identity-based equality: instances are equal and hash alike when their UniqueId
 * values are equal, even across subclasses, and the operators defer to object.Equals, which
 * handles null operands.
 */
namespace AgentModel;

public abstract class Entity<TUniqueId> : IEquatable<Entity<TUniqueId>>
{
    public abstract TUniqueId UniqueId { get; }
    public override bool Equals(object? obj) => obj is Entity<TUniqueId> entity && this.Equals(entity);

    public bool Equals(Entity<TUniqueId>? other)
        => other != null && UniqueId.Equals(other.UniqueId);

    public override int GetHashCode() => UniqueId.GetHashCode();

    public static bool operator ==(Entity<TUniqueId>? left, Entity<TUniqueId>? right)
        => Equals(left, right);

    public static bool operator !=(Entity<TUniqueId>? left, Entity<TUniqueId>? right)
        => !(left == right);
}
