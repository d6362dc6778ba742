/*
 * Declares a reply agent whose Ask gives a typed aggregate.
 */
namespace AgentModel;

using AgentModel.Contract;

public interface IRepositoryAgent<TAggregate> : IReplyAgent {
    /// <summary>
    /// new hides the inherited Ask, so callers get a TAggregate result.
    /// </summary>
    new Task<TAggregate> Ask(object message);
}
