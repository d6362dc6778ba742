namespace AgentModel;

/// <summary>
/// Used in the Specification pattern, the <see cref="NotSpecification{T}"/> gives the result of
/// the negation of the wrapped specification.
/// </summary>
/// <typeparam name="T">The type of instance that the specification is valid for</typeparam>
public sealed class NotSpecification<T>(ISpecification<T> specification) : ISpecification<T>
{
    /// <summary>
    /// Inverts the wrapped rule: for example, a rule that is true for a full mailbox becomes true
    /// for every mailbox that is not full.
    /// </summary>
    private readonly ISpecification<T> _specification = specification;

    /// <summary>
    /// Returns true if the wrapped specification is not satisfied by the entity
    /// </summary>
    /// <param name="entity">the entity to test</param>
    /// <returns>true if the wrapped specification is not satisfied</returns>
    public bool IsSatisfied(T entity) => !_specification.IsSatisfied(entity);
}
