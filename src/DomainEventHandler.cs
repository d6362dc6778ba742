/*
 * Sends domain events to an agent, wrapping each one with this handler so the receiver knows which
 * handler sent it. Next points to an optional following handler.
 */
using AgentModel.Contract;

namespace AgentModel;

public class DomainEventHandler
{
    private readonly IAgent<DomainEvent> _agent;

    internal DomainEventHandler? Next { get; }

    internal DomainEventHandler(IAgent<DomainEvent> agent, DomainEventHandler? next = null)
    {
        _agent = agent;
        Next = next;
    }

    public Task Send(DomainEvent @event) => _agent.Send(new DomainEventWrapper(this, @event));

    public async Task SendAllRecordedEvents<TAggregate>(AggregateRoot<TAggregate> aggregate)
    {
        // Events are sent one after another; the list is cleared only after every send completes,
        // so a faulted send leaves the events recorded.
        foreach (var ev in aggregate.GetRecordedEvents())
            await Send(ev);
        aggregate.ClearRecordedEvents();
    }
}
