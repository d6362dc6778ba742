namespace AgentModel;

/// <summary>
/// Used in the Specification pattern, the <see cref="OrSpecification{T}"/> gives the result of
/// all the specifications provided. The OR specification requires only one specification
/// to evaluate to <c>true</c> for the entity being tested.
/// </summary>
/// <typeparam name="T">The type of instance that the specification is valid for</typeparam>
public sealed class OrSpecification<T>(
    params ISpecification<T>[] specifications) : ISpecification<T>
{
    /// <summary>
    /// With no specifications, Any returns false, so an empty OR is never satisfied; evaluation
    /// stops at the first rule that is satisfied.
    /// </summary>
    private readonly ISpecification<T>[] _specifications = specifications;

    /// <summary>
    /// Returns true if any of the specifications is satisfied by the entity
    /// </summary>
    /// <param name="entity">the entity to test</param>
    /// <returns>true if at least one specification is satisfied</returns>
    public bool IsSatisfied(T entity) => _specifications
       .Any(item => item.IsSatisfied(entity));
}
