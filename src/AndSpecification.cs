/*
 * An entity satisfies this only when every inner specification does; with no specifications, All
 * returns true.
 */
namespace AgentModel;

public sealed class AndSpecification<T> : ISpecification<T>
{
    private readonly ISpecification<T>[] _specifications;

    public AndSpecification(params ISpecification<T>[] specifications)
    {
        _specifications = specifications;
    }

    public bool IsSatisfied(T entity) => _specifications.All(item => item.IsSatisfied(entity));
}
