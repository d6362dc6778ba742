/*
 * Adds no behavior of its own; it only passes the agent and next handler on to DomainEventHandler.
 */
using AgentModel.Contract;

namespace AgentModel;

public sealed class TransactionalDomainEventHandler : DomainEventHandler
{
    internal TransactionalDomainEventHandler(IAgent<DomainEvent> agent, DomainEventHandler? next = null) : base(
        agent,
        next)
    {
    }
}
