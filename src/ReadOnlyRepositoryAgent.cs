/*
 * Abstract reply-agent base limited to aggregate roots; its constructor only forwards the error
 * handler and optional log agent to BaseReplyAgent.
 */
using AgentModel.Contract;

namespace AgentModel;

public abstract class ReadOnlyRepositoryAgent<TAggregate, TAggregateUniqueId>
    : BaseReplyAgent
    where TAggregate : AggregateRoot<TAggregateUniqueId>
{
    protected ReadOnlyRepositoryAgent(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage>? logAgent = null) : base(errorHandler, logAgent: logAgent)
    {
    }
}
