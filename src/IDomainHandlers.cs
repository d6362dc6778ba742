/*
 * Declares how handlers for DomainEvent subtypes are registered, in plain and transactional forms,
 * and how the registry is stopped.
 */
namespace AgentModel;

using AgentModel.Contract;

public interface IDomainHandlers {
    /// <summary>
    /// Each Register overload takes the handler as an async delegate, an IDomainEventHandler object
    /// or a synchronous action, and returns a DomainEventHandler.
    /// </summary>
    DomainEventHandler RegisterHandler<TEvent>(Func<TEvent, Task> handle)
        where TEvent : DomainEvent;
    DomainEventHandler RegisterHandler<TEvent>(IDomainEventHandler<TEvent> eventHandler)
        where TEvent : DomainEvent;
    DomainEventHandler RegisterHandler<TEvent>(Action<TEvent> handle)
        where TEvent : DomainEvent;

    /// <summary>
    /// Unlike Register, Add also takes an existing DomainEventHandler as next, and is offered only
    /// for the async delegate form.
    /// </summary>
    DomainEventHandler AddHandler<TEvent>(Func<TEvent, Task> handle, DomainEventHandler next)
        where TEvent : DomainEvent;

    /// <summary>
    /// The transactional group repeats the same overload shapes and return type as the plain group.
    /// </summary>
    DomainEventHandler RegisterTransactionalHandler<TEvent>(Func<TEvent, Task> handle)
        where TEvent : DomainEvent;
    DomainEventHandler RegisterTransactionalHandler<TEvent>(IDomainEventHandler<TEvent> eventHandler)
        where TEvent : DomainEvent;
    DomainEventHandler RegisterTransactionalHandler<TEvent>(Action<TEvent> handle)
        where TEvent : DomainEvent;
    DomainEventHandler AddTransactionalHandler<TEvent>(Func<TEvent, Task> handle, DomainEventHandler next)
        where TEvent : DomainEvent;

    /// <summary>
    /// Returns a StopWaiting value rather than a Task.
    /// </summary>
    StopWaiting Stop();
}
