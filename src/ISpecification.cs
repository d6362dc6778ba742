/*
 * Declares a predicate over entities; being contravariant in T, a specification for a base type
 * serves derived types.
 */
namespace AgentModel;

public interface ISpecification<in T> {
    bool IsSatisfied(T entity);
}
