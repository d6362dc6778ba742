/*
 * Dispatches events wrapped in DomainEventWrapper to handlers kept in a weak table keyed by
 * DomainEventHandler. Each Register or Add call creates a plain or transactional handler, stores a
 * HandleDelegate typed to the event under it, and returns it; Add also links the new handler to a
 * next one, forming a chain. Send walks that chain from the wrapper's handler and keeps the
 * matching entries. It awaits transactional entries inline and posts the others back to this agent
 * as InvokeFunc messages. A TestEvent takes the same route and also completes a task once the
 * posted handlers finish.
 */
using System.Runtime.CompilerServices;
using AgentModel.Contract;
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;

namespace AgentModel;

public class DomainHandlers : BaseAgent<DomainEvent>, IDomainHandlers
{
    /// <summary>
    /// Typing the stored delegate as HandleDelegate&lt;TEvent&gt; keeps the event type readable
    /// from its generic argument, which GetHandlers compares against incoming events.
    /// </summary>
    public delegate Task HandleDelegate<in TEvent>(TEvent @event) where TEvent : DomainEvent;

    private readonly IAgent<Exception> _errorHandler;
    /// <summary>
    /// Keys are held weakly, so an entry disappears once its handler is no longer referenced
    /// elsewhere; every registration creates a fresh key, so Add never meets a duplicate.
    /// </summary>
    private readonly ConditionalWeakTable<DomainEventHandler, Delegate> _domainEventHandlers;

    internal int HandlerCount => _domainEventHandlers.Count(); //count for test purposes

    public DomainHandlers(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent) : base(errorHandler, logAgent)
    {
        _errorHandler = errorHandler;
        _domainEventHandlers = new();
        // Messages posted to Self arrive here: test invocations also complete their completion
        // source, and plain invocations only run the stored delegate.
        base.RegisterHandler<InvokeTestFunc>(Handle);
        base.RegisterHandler<InvokeFunc>(c => HandleEvent(c.Event, c.Func));
    }

    public DomainEventHandler RegisterHandler<TEvent>(Func<TEvent, Task> handle) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(handle));
        return domainEventHandler;
    }

    public DomainEventHandler RegisterTransactionalHandler<TEvent>(Func<TEvent, Task> handle) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateTransactionalDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(handle));
        return domainEventHandler;
    }

    public DomainEventHandler RegisterHandler<TEvent>(IDomainEventHandler<TEvent> eventHandler) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(eventHandler.Handle));
        return domainEventHandler;
    }

    public DomainEventHandler RegisterTransactionalHandler<TEvent>(IDomainEventHandler<TEvent> eventHandler) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateTransactionalDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(eventHandler.Handle));
        return domainEventHandler;
    }

    public DomainEventHandler RegisterHandler<TEvent>(Action<TEvent> handle) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(ev =>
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
        }));
        return domainEventHandler;
    }

    public DomainEventHandler RegisterTransactionalHandler<TEvent>(Action<TEvent> handle) where TEvent : DomainEvent
    {
        var domainEventHandler = CreateTransactionalDomainEventHandler();
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(ev =>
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
        }));
        return domainEventHandler;
    }

    public DomainEventHandler AddHandler<TEvent>(Func<TEvent, Task> handle, DomainEventHandler next)
        where TEvent : DomainEvent
    {
        // The new handler points at next, so a walk that starts from it visits it first and then
        // every handler already linked behind next.
        var domainEventHandler = CreateDomainEventHandler(next);
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(handle));
        return domainEventHandler;
    }

    public DomainEventHandler AddTransactionalHandler<TEvent>(Func<TEvent, Task> handle, DomainEventHandler next)
        where TEvent : DomainEvent
    {
        var domainEventHandler = CreateTransactionalDomainEventHandler(next);
        _domainEventHandlers.Add(domainEventHandler, new HandleDelegate<TEvent>(handle));
        return domainEventHandler;
    }

    private DomainEventHandler CreateDomainEventHandler(DomainEventHandler? next = null) => new(this, next);

    private TransactionalDomainEventHandler CreateTransactionalDomainEventHandler(DomainEventHandler? next = null) => new(this, next);

    /// <summary>
    /// The completion source is set in Finally, so a failing handler still releases the waiting
    /// TestEvent, and the failure goes to the error agent.
    /// </summary>
    private Task Handle(InvokeTestFunc c) => TryCatch(() => HandleEvent(c.Event, c.Func))
        .Finally(() => c.CompletionSource.TrySetResult())
        .MatchError(_errorHandler.Send);

    /// <summary>
    /// Every stored delegate is a HandleDelegate, so the result is a Task; DynamicInvoke reports a
    /// synchronous throw wrapped in TargetInvocationException.
    /// </summary>
    private static Task HandleEvent(DomainEvent ev, Delegate func)
        => (Task)func.DynamicInvoke(ev)!;

    /// <summary>
    /// Wraps a DomainEventWrapper so a caller can await Completion; its continuations run
    /// asynchronously, off the thread that completes it.
    /// </summary>
    public sealed class TestEvent : DomainEvent
    {
        internal TaskCompletionSource CompletionSource { get; }
        internal DomainEvent OriginalEvent { get; }
        public Task Completion => CompletionSource.Task;

        public TestEvent(DomainEvent originalEvent)
        {
            OriginalEvent = originalEvent;
            CompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// An event that is not a DomainEventWrapper, or a TestEvent that wraps something else, throws
    /// InvalidOperationException, which is routed to the error agent.
    /// </summary>
    public override Task Send(DomainEvent ev) => TryCatch(() =>
        ev is TestEvent testEvent
            ? (testEvent.OriginalEvent as DomainEventWrapper).AsOption()
                .IfNone(() => throw new InvalidOperationException())
                .Tap(wrapper => Some(FList.CreateRange(GetHandlers(wrapper)))
                    .Where(list => !list.IsEmpty)
                    .IfNone(() => testEvent.CompletionSource.TrySetResult())
                    .Tap(async handlers =>
                    {
                        // An empty match list has already completed the test event above. Here,
                        // transactional handlers are awaited in chain order, and each plain
                        // handler gets its own completion source, collected in tasks and posted
                        // inside an InvokeTestFunc.
                        var tasks = FList<Task>.Empty;
                        foreach (var (func, handler) in handlers)
                        {
                            switch (handler)
                            {
                                // This case must come before the DomainEventHandler case: a
                                // transactional handler is also a DomainEventHandler and would
                                // otherwise be posted instead of run inline.
                                case TransactionalDomainEventHandler:
                                    await TryCatch(() => HandleEvent(wrapper.Event, func)).MatchError(_errorHandler.Send);
                                    break;
                                case DomainEventHandler:
                                    await Some(new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
                                        .Tap(tcs => tasks = tasks.AddFirst(tcs.Task))
                                        .Tap(tcs => Self.Send(new InvokeTestFunc(wrapper.Event, func, tcs)));
                                    break;
                                default:
                                    throw new NotSupportedException();
                            }
                        }

                        // If only transactional handlers matched, they have already run, so
                        // completion is set now. Example: one transactional and two plain handlers
                        // give two tasks, and Completion finishes after Handle has set both
                        // sources.
                        if (tasks.IsEmpty)
                            testEvent.CompletionSource.TrySetResult();
                        else
                            Task.WhenAll(tasks).ContinueWith(_ => testEvent.CompletionSource.TrySetResult());
                    }))
            : (ev as DomainEventWrapper).AsOption()
                .IfNone(() => throw new InvalidOperationException())
                .Tap(async wrapper =>
                {
                    // Transactional handlers are awaited before the loop moves on; plain ones are
                    // posted as InvokeFunc and run by the handler registered in the constructor.
                    foreach (var (func, handler) in GetHandlers(wrapper))
                    {
                        switch (handler)
                        {
                            case TransactionalDomainEventHandler:
                                await TryCatch(() => HandleEvent(wrapper.Event, func)).MatchError(_errorHandler.Send);
                                break;
                            case DomainEventHandler:
                                await Self.Send(new InvokeFunc(wrapper.Event, func));
                                break;
                            default:
                                throw new NotSupportedException();
                        }
                    }
                }))
        .MatchError(_errorHandler.Send);

    private IEnumerable<(Delegate func, DomainEventHandler handler)> GetHandlers(DomainEventWrapper wrapper)
    {
        // A handler matches only when its delegate was typed to exactly the event's runtime type,
        // compared by full name ignoring case. Example: an OrderPlaced event matches
        // HandleDelegate<OrderPlaced> but not HandleDelegate<DomainEvent>.
        var originalEventType = wrapper.Event.GetType().FullName;
        var handler = (DomainEventHandler?)wrapper.Handler;
        while (handler is not null)
        {
            // When a handler has no table entry, it is skipped, but the walk still follows its
            // Next.
            if (_domainEventHandlers.TryGetValue(handler, out var func) &&
                string.Equals(func.GetType().GenericTypeArguments[0].FullName, originalEventType,
                    StringComparison.OrdinalIgnoreCase))
                yield return (func, handler);

            handler = handler.Next;
        }
    }

    /// <summary>
    /// Message carrying an event and the delegate to run on it; being a DomainEvent lets it be
    /// posted through Self.
    /// </summary>
    private class InvokeFunc : DomainEvent
    {
        internal Delegate Func { get; }
        internal DomainEvent Event { get; }

        internal InvokeFunc(DomainEvent @event, Delegate func)
        {
            Func = func;
            Event = @event;
        }
    }

    /// <summary>
    /// Adds the completion source that Handle sets once the delegate has finished or failed.
    /// </summary>
    private class InvokeTestFunc : InvokeFunc
    {
        internal TaskCompletionSource CompletionSource { get; }

        internal InvokeTestFunc(DomainEvent @event, Delegate func, TaskCompletionSource completionSource) : base(@event, func)
        {
            CompletionSource = completionSource;
        }
    }
}
