/*
 * Aggregate base that dispatches commands to handlers registered by command type and keeps a list
 * of recorded domain events. DomainEventHandler.SendAllRecordedEvents clears that list after
 * sending it.
 */
namespace AgentModel;

public abstract class AggregateRoot<TUniqueId> : Entity<TUniqueId>
{
    private readonly Dictionary<Type, Action<AggregateCommand>> _handlers = new();
    private readonly List<DomainEvent> _recordedEvents = new();

    public void Execute(AggregateCommand command)
    {
        // Lookup uses the exact runtime type, so a subclass of a registered command does not
        // match. An unmatched command throws UnhandledAggregateCommandException.
        if (_handlers.TryGetValue(command.GetType(), out var handler))
        {
            handler(command);
            return;
        }

        throw new UnhandledAggregateCommandException(command);
    }

    public IEnumerable<DomainEvent> GetRecordedEvents() => _recordedEvents;

    internal void ClearRecordedEvents() => _recordedEvents.Clear();

    public void RecordEvent(DomainEvent ev)
    {
        _recordedEvents.Add(ev);
    }

    protected void RegisterHandler<TCommand>(Action<TCommand> handle) where TCommand : AggregateCommand
    {
        // Dictionary.Add throws if the same command type is registered twice.
        _handlers.Add(typeof(TCommand), o => handle((TCommand)o));
    }
}
