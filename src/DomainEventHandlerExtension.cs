/*
 * Extension methods that grow a handler chain fluently from an existing DomainEventHandler. Each
 * call passes the delegate and the current handler to IDomainHandlers, which returns a new handler
 * that links to the current one as its next. The Action overloads wrap the synchronous delegate so
 * it fits the Func<TEvent, Task> shape that registration expects.
 */
namespace AgentModel;

public static class DomainEventHandlerExtension
{
    public static DomainEventHandler AddHandler<TEvent>(this DomainEventHandler handler,
        Func<TEvent, Task> handle, IDomainHandlers domainHandlers) where TEvent : DomainEvent
        => domainHandlers.AddHandler(handle, handler);

    public static DomainEventHandler AddTransactionalHandler<TEvent>(this DomainEventHandler handler,
        Func<TEvent, Task> handle, IDomainHandlers domainHandlers) where TEvent : DomainEvent
        => domainHandlers.AddTransactionalHandler(handle, handler);

    public static DomainEventHandler AddHandler<TEvent>(this DomainEventHandler handler, Action<TEvent> handle,
        IDomainHandlers domainHandlers) where TEvent : DomainEvent 
        => domainHandlers.AddHandler(new Func<TEvent, Task>(ev =>
        {
            // A synchronous exception becomes a faulted task, so code that awaits the result sees
            // the failure through the task instead of a throw from the call itself.
            try
            {
                handle(ev);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }), handler);

    public static DomainEventHandler AddTransactionalHandler<TEvent>(this DomainEventHandler handler,
        Action<TEvent> handle, IDomainHandlers domainHandlers) where TEvent : DomainEvent
        => domainHandlers.AddTransactionalHandler(new Func<TEvent, Task>(ev =>
        {
            try
            {
                handle(ev);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }), handler);
}
