/*
 * Declares an asynchronous handler for one domain event type, contravariant in that type.
 */
namespace AgentModel;

public interface IDomainEventHandler<in TEvent>
    where TEvent : DomainEvent
{
    Task Handle(TEvent @event);
}
