/*
 * Pairs an event with the handler that sent it; being a DomainEvent itself, it fits
 * IAgent<DomainEvent>.
 */
namespace AgentModel;

public sealed class DomainEventWrapper : DomainEvent
{
    public DomainEventHandler Handler { get; }

    public DomainEvent Event { get; }

    internal DomainEventWrapper(DomainEventHandler handler, DomainEvent @event)
    {
        Handler = handler;
        Event = @event;
    }
}
