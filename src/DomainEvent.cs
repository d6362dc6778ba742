/*
 * Empty abstract base for the events that aggregates record and handlers send.
 */
namespace AgentModel;

public abstract class DomainEvent
{
    protected DomainEvent()
    {
    }
}
